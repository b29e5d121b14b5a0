// Stand-in for the TechHub SDK's diagnostic base classes: result keys, the overall-result rule,
// the device status check on the stand-in machine and the common progress reports.
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    public class BaseDiagnostic
    {
        public static string GetMappedResultKey(ResultType resultType) => resultType.ToString();

        public static ResultType GetMappedResultType(string resultKey) =>
            Enum.IsDefined(typeof(ResultType), resultKey) ? Enum.Parse<ResultType>(resultKey) : ResultType.Failed;

        public static (string, bool) EvaluateOverallResult(List<string> resultKeys)
        {
            var passed = GetMappedResultKey(ResultType.Passed);
            var notSupported = GetMappedResultKey(ResultType.NotSupported);
            var failing = resultKeys.FirstOrDefault(key => key != passed && key != notSupported);
            if (failing != null)
            {
                return (failing, false);
            }
            return resultKeys.Contains(passed) ? (passed, true) : (notSupported, false);
        }
    }

    public abstract class BaseDiagnosticPlugin : BaseDiagnostic
    {
        protected readonly IDtpLog _log;

        protected BaseDiagnosticPlugin(string logId, Guid datatypeGuid)
        {
            _log = new DtpLog(logId);
        }

        public abstract List<string> GetItemIds(Guid diagnosticId);

        public abstract List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

        public abstract bool IsCommodityDiagnosticsSupported(int processId);

        protected List<(string, bool, bool)> GetDeviceStatus(Guid datatypeGuid, List<string> itemIds, IProgress<ProgressUpdate> progress, string testName, string testKey, int appProcessId, Guid classGuid, bool checkDriver)
        {
            var devices = new List<DeviceEnumeration.DeviceInformation>();
            DeviceEnumeration.GetAllDevInfoForClassGuid(classGuid.ToString(), devices);
            return itemIds.Select(itemId =>
            {
                var deviceId = itemId.Substring(itemId.IndexOf('_') + 1);
                var device = devices.FirstOrDefault(d => d.IsPresent && d.DeviceId == deviceId);
                return (itemId, device != null, device != null && device.ProblemCode != 0);
            }).ToList();
        }

        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string itemId, int overallProgress)
        {
            Report(progress, testName, testKey, itemId, overallProgress, ResultType.NoDevices, null);
        }

        protected void SendDeviceDriverErrorProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, int overallProgress, string itemId)
        {
            Report(progress, testName, testKey, itemId, overallProgress, ResultType.DriverError, null);
        }

        protected void SendNotSupportedProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string statusCode, string deviceId)
        {
            Report(progress, testName, testKey, deviceId, null, ResultType.NotSupported, statusCode);
        }

        private static void Report(IProgress<ProgressUpdate> progress, string testName, string testKey, string deviceId, int? overallProgress, ResultType result, string? statusCode)
        {
            progress?.Report(new ProgressUpdate
            {
                OverallProgress = overallProgress,
                Progress = 100,
                TestName = testName,
                TestKey = testKey,
                DeviceId = deviceId,
                Result = result,
                ResultKey = GetMappedResultKey(result),
                StatusCode = statusCode,
            });
        }
    }
}
