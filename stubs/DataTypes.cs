// Stand-in for the TechHub SDK data types: diagnostic arguments, results and progress, keyboard telemetry,
// datatype metadata and the common commodity format. Plain classes in place of the SDK's generated messages.
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using Torritix.Data.Types.Devices;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Metadata;
using UIEngine;

namespace Torritix.TechHub.DiagnosticResults
{
    public enum ResultType
    {
        Waiting,
        Running,
        Passed,
        Failed,
        NotSupported,
        NoDevices,
        DriverError,
    }

    public enum KeyboardDiagnosticType
    {
        Functional,
    }

    public class DiagnosticResult
    {
        public int Iteration { get; set; }

        public int TotalIterations { get; set; }

        public bool Result { get; set; }

        public string ResultString { get; set; } = "";
    }

    public class KeyboardDiagnosticResult
    {
        public DatatypeMetadata Metadata { get; } = new() { DatatypeGuid = KeyboardDiagnosticInfo.Guid };

        public KeyboardDiagnosticType DiagnosticType { get; set; }

        public DiagnosticResult OverallResult { get; set; } = new();
    }

    public class KeyboardDiagnosticArguments
    {
        public DiagConsumerEnum DiagConsumer { get; set; }

        public List<SubTestInfo> SubTests { get; set; } = new();

        public int AppProcessId { get; set; }

        public uiEngineServerInterfaces? UiEngineInterfaceProxy { get; set; }

        public KeyboardDiagnosticType DiagnosticType { get; set; }
    }

    public class ProgressUpdate
    {
        public int? OverallProgress { get; set; }

        public int Progress { get; set; }

        public Timestamp? StartTime { get; set; }

        public Duration? Duration { get; set; }

        public string? TestName { get; set; }

        public string? TestKey { get; set; }

        public ResultType Result { get; set; }

        public string? ResultKey { get; set; }

        public string? DeviceId { get; set; }

        public string? StatusCode { get; set; }

        public string? REKey { get; set; }

        public bool IsDiagnosticCompleted { get; set; }

        public ProgressUpdate Clone() => (ProgressUpdate)MemberwiseClone();
    }
}

namespace Torritix.TechHub.TelemetryData
{
    public class KeyboardDeviceInfo
    {
        public string? Name { get; set; }

        public bool IsPresent { get; set; }

        public string? DeviceID { get; set; }

        public string? Description { get; set; }

        public string? Enumerator { get; set; }

        public string? Manufacturer { get; set; }

        public string? PDO { get; set; }

        public string? Service { get; set; }

        public string? PnPClass { get; set; }

        public string? DriverName { get; set; }

        public string? DriverVersion { get; set; }

        public Timestamp? DriverDateTimeStamp { get; set; }

        public string? DriverProvider { get; set; }

        public RepeatedField<string> Capability { get; } = new();

        public RepeatedField<string> HardwareIds { get; } = new();
    }
}

namespace Torritix.TechHub.Sdk.Metadata
{
    public class DatatypeMetadata
    {
        public Guid DatatypeGuid { get; init; }
    }
}

namespace Torritix.TechHub.Metadata
{
    public static class KeyboardDiagnosticInfo
    {
        public static readonly Guid Guid = new("6f3c2d1e-8a47-4b0f-9c5e-2b7d4e1a9f63");
    }
}

namespace Torritix.TechHub.Common.Utilities.Extensions
{
    using Torritix.TechHub.DiagnosticResults;

    public static class DiagnosticExtensions
    {
        public static Guid GetDatatypeGuid(this DatatypeMetadata metadata) => metadata.DatatypeGuid;

        public static KeyboardDiagnosticType GetDiagnosticType(this KeyboardDiagnosticArguments arguments) => arguments.DiagnosticType;
    }
}

namespace Torritix.TechHub.Common
{
    public enum CommodityType
    {
        Keyboard,
    }

    public class CommodityDataCommonFormat
    {
        public Guid DatatypeGuid { get; init; }

        public object Info { get; init; } = null!;

        public string ItemId { get; init; } = "";

        public bool IsTestable { get; init; }

        public CommodityType CommodityType { get; init; }

        public static CommodityDataCommonFormat GetCommonType(DatatypeMetadata metadata, object info, string itemId, bool isTestable, CommodityType commodityType) =>
            new() { DatatypeGuid = metadata.DatatypeGuid, Info = info, ItemId = itemId, IsTestable = isTestable, CommodityType = commodityType };
    }
}

namespace Torritix.Common
{
    public record DiagnosticsDatatypeItem<T>(T Result, string ItemId, DateTimeOffset Time);
}

namespace Torritix.Data.Types.Devices
{
    public class SubTestInfo
    {
        public string Key { get; set; } = "";

        public List<SubTestParameter> Parameters { get; set; } = new();
    }

    public class SubTestParameter
    {
        public string Name { get; set; } = "";

        public string Value { get; set; } = "";
    }
}
