// Example host: does the TechHub agent's part for the keyboard plugin on a machine described by a JSON file.
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using UIEngine;

// Loads the machine described by the JSON file named in args[0] into the static device list and
// driver table. It then finds, builds and drives the keyboard plugin as the agent would: support
// check, item ids, telemetry, then the diagnostic test itself. The statics must be filled before
// the plugin is constructed or queried, because device enumeration and the driver lookup read
// them. The plugin type and its diagnostic method are each found by attribute, and Single throws
// unless exactly one matches.
var options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Converters = { new JsonStringEnumConverter() } };
var machine = JsonSerializer.Deserialize<MachineFile>(File.ReadAllText(args[0]), options)!;
DeviceEnumeration.Devices = machine.Devices;
WmiQueryHelper.SystemDrivers = machine.Drivers;

var pluginType = Assembly.Load("KeyboardDiagnostic").GetTypes().Single(type => type.GetCustomAttribute<PluginAttribute>() != null);
var plugin = pluginType.GetCustomAttribute<PluginAttribute>()!;
Console.WriteLine($"Plugin {plugin.Id}: {plugin.Name} {plugin.Version}, {plugin.Description}");
var keyboardDiagnostic = (BaseDiagnosticPlugin)Activator.CreateInstance(pluginType, new HostAgent())!;

// Uses this host's own process id; the tests expect false when that process's environment marks an
// SSH session.
var supported = keyboardDiagnostic.IsCommodityDiagnosticsSupported(Environment.ProcessId);
Console.WriteLine($"Supported: {supported}");
if (!supported)
{
    return;
}

var itemIds = keyboardDiagnostic.GetItemIds(KeyboardDiagnosticInfo.Guid);
Console.WriteLine($"Item ids: {string.Join(", ", itemIds)}");
// Info is typed object, so the serializer writes each item's runtime type; the relaxed encoder
// leaves characters such as & in device ids unescaped.
Console.WriteLine($"Telemetry: {JsonSerializer.Serialize(keyboardDiagnostic.CollectData(CancellationToken.None), options)}");

// These two are set at run time over whatever the file held; the proxy prompts on standard output
// and reads one answer line per prompt from standard input.
machine.Arguments.AppProcessId = Environment.ProcessId;
machine.Arguments.UiEngineInterfaceProxy = new uiEngineServerInterfaces(Console.In, Console.Out);
var diagnosticMethod = pluginType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
    .Single(method => method.GetCustomAttribute<DiagnosticMethodAttribute>() != null);
var results = await (Task<List<DiagnosticsDatatypeItem<KeyboardDiagnosticResult>>>)diagnosticMethod.Invoke(
    keyboardDiagnostic, [itemIds, machine.Arguments, new ConsoleProgress(options), CancellationToken.None])!;
foreach (var result in results)
{
    Console.WriteLine($"Result {result.ItemId}: {result.Result.OverallResult.ResultString} {result.Result.OverallResult.Result}");
}

class HostAgent : IAgent
{
}

class ConsoleProgress(JsonSerializerOptions options) : IProgress<ProgressUpdate>
{
    public void Report(ProgressUpdate value) => Console.WriteLine($"Progress: {JsonSerializer.Serialize(value, options)}");
}

/// <summary>
/// Sections missing from the JSON keep these empty defaults.
/// </summary>
class MachineFile
{
    public List<DeviceEnumeration.DeviceInformation> Devices { get; set; } = new();

    public Dictionary<string, string> Drivers { get; set; } = new();

    public KeyboardDiagnosticArguments Arguments { get; set; } = new();
}
