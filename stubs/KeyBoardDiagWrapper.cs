// Stand-in for the keyboard diagnostic driver and its wrapper helper interfaces: the driver's configuration
// lists the present keyboards of the stand-in machine.
using Torritix.TechHub.Common.Utilities.WindowsPlatform;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;

namespace Torritix.Common.DiagWrapper.Helper
{
    public delegate void RunTestCallback(string result);

    public class DiagResultInfo
    {
    }

    public interface IDiagWrapperHelper
    {
        string GetResultsString();

        List<string> GetValidItemIds();

        List<DiagResultInfo> GetResultList();

        bool Run(int testCase, string itemId, RunTestCallback runTestCallback);
    }

    public abstract class EmptyDiagWrapperHelper : IDiagWrapperHelper
    {
        public virtual string GetResultsString() => "";

        public virtual List<string> GetValidItemIds() => new();

        public virtual List<DiagResultInfo> GetResultList() => new();

        public virtual bool Run(int testCase, string itemId, RunTestCallback runTestCallback) => false;
    }
}

namespace KeyBoardDiagnosticWrapper
{
    public class KeyBoardDiagWrapper
    {
        public string TestResults { get; set; } = "";

        public string GetConfiguration()
        {
            return string.Join("\n", PresentKeyboardIds().Select((deviceId, index) => $"Keyboard,{deviceId},{index}"));
        }

        public bool RunTest(int testCase, string itemId)
        {
            if (!PresentKeyboardIds().Contains(itemId))
            {
                return false;
            }
            TestResults = $"{testCase},{itemId},Passed";
            return true;
        }

        private static List<string> PresentKeyboardIds()
        {
            var devices = new List<DeviceEnumeration.DeviceInformation>();
            DeviceEnumeration.GetAllDevInfoForClassGuid(WindowsNativeConstants.GUID_DEVCLASS_KEYBOARD.ToString(), devices);
            return devices.Where(device => device.IsPresent).Select(device => device.DeviceId).ToList();
        }
    }
}
