// Stand-in for the TechHub agent framework: the plugin annotations the agent looks for and the agent interface.
namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public string Version { get; set; } = "";

        public string Description { get; set; } = "";
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class DiagnosticMethodAttribute : Attribute
    {
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
    }
}
