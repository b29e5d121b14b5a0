// Stand-in for the Windows device manager, WMI and Remote Desktop: the machine's devices and system drivers
// are settable lists, and a remote session is a process reached over SSH.
namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public static class DeviceEnumeration
    {
        public class DeviceInformation
        {
            public string DeviceId { get; set; } = "";

            public string Name { get; set; } = "";

            public bool IsPresent { get; set; }

            public string Enumerator { get; set; } = "";

            public string Manufacturer { get; set; } = "";

            public string PDO { get; set; } = "";

            public string Service { get; set; } = "";

            public string PnPClass { get; set; } = "";

            public string DriverVersion { get; set; } = "";

            public DateTime DriverDate { get; set; }

            public string DriverProvider { get; set; } = "";

            public List<string> HardwareIds { get; set; } = new();

            public Guid ClassGuid { get; set; }

            public int ProblemCode { get; set; }
        }

        public static List<DeviceInformation> Devices { get; set; } = new();

        public static void GetAllDevInfoForClassGuid(string classGuid, List<DeviceInformation> devices)
        {
            var classId = Guid.Parse(classGuid);
            devices.AddRange(Devices.Where(device => device.ClassGuid == classId));
        }
    }

    public static class WmiQueryHelper
    {
        public static Dictionary<string, string> SystemDrivers { get; set; } = new();

        public static string? QuerySystemDriverProperty(string service) => SystemDrivers.GetValueOrDefault(service);
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    public static class RDPHelper
    {
        public static bool IsRemoteSession(int processId)
        {
            try
            {
                return File.ReadAllText($"/proc/{processId}/environ").Split('\0').Any(variable => variable.StartsWith("SSH_CONNECTION="));
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}

namespace Torritix.TechHub.Common.Utilities.WindowsPlatform
{
    public static class WindowsNativeConstants
    {
        public static readonly Guid GUID_DEVCLASS_KEYBOARD = new("4d36e96b-e325-11ce-bfc1-08002be10318");
    }
}
