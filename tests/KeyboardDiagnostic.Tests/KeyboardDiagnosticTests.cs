/*
 * Checks the keyboard plugin through the reflection path the host uses: it takes the one
 * PluginAttribute type in KeyboardRetriever's assembly, builds it with an agent, then calls its
 * marked diagnostic method. CreatePlugin refills the static device list and driver table before
 * each construction, so the tests share global state, and test parallelization is turned off. The
 * keyboard tests script the person's answers with a StringReader, capture the prompts with a
 * StringWriter and collect the progress updates in order.
 */
using System.Diagnostics;
using System.Reflection;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Common;
using Torritix.Data.Types.Devices;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.WindowsPlatform;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.TelemetryData;
using UIEngine;
using Xunit;
using static Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.TechHub.Plugins.Tests
{
    public class KeyboardDiagnosticTests
    {
        private static readonly Guid MouseClass = new("4d36e96f-e325-11ce-bfc1-08002be10318");

        private static readonly Type PluginType = typeof(KeyboardRetriever).Assembly.GetTypes()
            .Single(type => type.GetCustomAttribute<PluginAttribute>() != null);

        private class TestAgent : IAgent
        {
        }

        /// <summary>
        /// Keeps every update in arrival order, so progress[^1] is the last one the plugin
        /// reported.
        /// </summary>
        private class ProgressList : List<ProgressUpdate>, IProgress<ProgressUpdate>
        {
            public void Report(ProgressUpdate value) => Add(value);
        }

        /// <summary>
        /// Gives a present, healthy keyboard by default: service kbdhid, which CreatePlugin gives a
        /// driver name, the keyboard class guid, problem code 0, and a hardware id of HID\ plus the
        /// device id.
        /// </summary>
        private static DeviceInformation Device(string deviceId, bool isPresent = true, string service = "kbdhid", Guid? classGuid = null, int problemCode = 0) =>
            new()
            {
                DeviceId = deviceId,
                Name = "Keyboard " + deviceId,
                IsPresent = isPresent,
                Service = service,
                DriverDate = new DateTime(2006, 6, 21),
                HardwareIds = { @"HID\" + deviceId },
                ClassGuid = classGuid ?? WindowsNativeConstants.GUID_DEVCLASS_KEYBOARD,
                ProblemCode = problemCode,
            };

        /// <summary>
        /// Replaces both statics on every call; the driver table knows only kbdhid, so a device
        /// with any other service gets no driver name.
        /// </summary>
        private static BaseDiagnosticPlugin CreatePlugin(params DeviceInformation[] devices)
        {
            DeviceEnumeration.Devices = devices.ToList();
            WmiQueryHelper.SystemDrivers = new() { ["kbdhid"] = "Keyboard HID Driver" };
            return (BaseDiagnosticPlugin)Activator.CreateInstance(PluginType, new TestAgent())!;
        }

        /// <summary>
        /// Tests Keyboard_K1 unless item ids are given, on a machine with a healthy K1 and a K2
        /// with problem code 10; answers holds one line per prompt, and the returned prompt text is
        /// empty when no UI ran.
        /// </summary>
        private static async Task<(List<DiagnosticsDatatypeItem<KeyboardDiagnosticResult>>, ProgressList, string)> RunKeyboardTest(
            DiagConsumerEnum consumer, string answers, List<SubTestInfo>? subTests = null, List<string>? itemIds = null)
        {
            var plugin = CreatePlugin(Device("K1"), Device("K2", problemCode: 10));
            var prompts = new StringWriter();
            var arguments = new KeyboardDiagnosticArguments
            {
                DiagConsumer = consumer,
                SubTests = subTests ?? new(),
                UiEngineInterfaceProxy = new uiEngineServerInterfaces(new StringReader(answers), prompts),
            };
            var progress = new ProgressList();
            // Only non-public instance methods are searched, so the marked method must not be
            // public for these tests; Single throws unless exactly one is marked.
            var diagnosticMethod = PluginType.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Single(method => method.GetCustomAttribute<DiagnosticMethodAttribute>() != null);
            var results = await (Task<List<DiagnosticsDatatypeItem<KeyboardDiagnosticResult>>>)diagnosticMethod.Invoke(
                plugin, [itemIds ?? ["Keyboard_K1"], arguments, progress, CancellationToken.None])!;
            return (results, progress, prompts.ToString());
        }

        [Fact]
        public void Start_HostReadsThePluginAndConstructsIt()
        {
            var log = new StringWriter();
            var standardError = Console.Error;
            // DtpLog writes to standard error, so the error stream is captured around construction
            // and restored in finally; its lines read log id, level, then message, which gives the
            // expected KeyDiag Verbose entry.
            Console.SetError(log);
            try
            {
                CreatePlugin();
            }
            finally
            {
                Console.SetError(standardError);
            }
            var plugin = PluginType.GetCustomAttribute<PluginAttribute>()!;
            Assert.Equal(("{145f6394-b994-43b0-ba30-969e9ba3bb78}", "Keyboard Diagnostics Plugin", "1.0.0.0", "Run keyboard diagnostic test"),
                (plugin.Id, plugin.Name, plugin.Version, plugin.Description));
            Assert.Contains("KeyDiag Verbose: Constructed KeyboardDiagnostic", log.ToString());
        }

        [Fact]
        public void GetItemIds_ListsPresentKeyboardsOnly()
        {
            // The absent K3 and the mouse-class M1 are dropped. The first device id has
            // underscores of its own, but the device status check cuts an item id after its first
            // '_', so the prefix's underscore is the one removed.
            var plugin = CreatePlugin(Device(@"HID\VID_046D&PID_C31C\1"), Device("K2"), Device("K3", isPresent: false), Device("M1", classGuid: MouseClass));
            Assert.Equal([@"Keyboard_HID\VID_046D&PID_C31C\1", "Keyboard_K2"], plugin.GetItemIds(KeyboardDiagnosticInfo.Guid));
        }

        [Fact]
        public void CollectData_ReportsEveryKeyboardWithItsDriver()
        {
            // Unlike GetItemIds, CollectData keeps the absent K3 and marks it not testable; K2's
            // empty service has no entry in the driver table, so its DriverName is expected null.
            var plugin = CreatePlugin(Device("K1"), Device("K2", service: ""), Device("K3", isPresent: false), Device("M1", classGuid: MouseClass));
            var data = plugin.CollectData(CancellationToken.None);
            Assert.Equal(["Keyboard_K1", "Keyboard_K2", "Keyboard_K3"], data.Select(item => item.ItemId));
            Assert.Equal([true, true, false], data.Select(item => item.IsTestable));
            Assert.All(data, item => Assert.Equal((KeyboardDiagnosticInfo.Guid, CommodityType.Keyboard), (item.DatatypeGuid, item.CommodityType)));
            var info = Assert.IsType<KeyboardDeviceInfo>(data[0].Info);
            Assert.Equal(("K1", "Keyboard K1", true, "Keyboard", "kbdhid", "Keyboard HID Driver"),
                (info.DeviceID, info.Name, info.IsPresent, info.Description, info.Service, info.DriverName));
            // ToDateTime gives a UTC value; DateTime equality compares ticks and ignores Kind, so
            // this matches the unspecified-kind date as long as the clock value is kept.
            Assert.Equal(new DateTime(2006, 6, 21), info.DriverDateTimeStamp!.ToDateTime());
            Assert.Equal([@"HID\K1"], info.HardwareIds);
            Assert.Null(((KeyboardDeviceInfo)data[1].Info).DriverName);
        }

        [Fact]
        public void CollectData_IsEmptyOnCancelOrWithoutKeyboard()
        {
            // An already cancelled token and a machine without keyboard-class devices both give an
            // empty list.
            Assert.Empty(CreatePlugin(Device("K1")).CollectData(new CancellationToken(true)));
            Assert.Empty(CreatePlugin(Device("M1", classGuid: MouseClass)).CollectData(CancellationToken.None));
        }

        [Fact]
        public void IsCommodityDiagnosticsSupported_IsFalseInRemoteSession()
        {
            var plugin = CreatePlugin();
            Assert.False(IsSupportedForChild(plugin, remote: true));
            Assert.True(IsSupportedForChild(plugin, remote: false));
        }

        /// <summary>
        /// A sleeping child gives a live process whose environment is chosen here; RDPHelper reads
        /// that environment from /proc/&lt;pid&gt;/environ.
        /// </summary>
        private static bool IsSupportedForChild(BaseDiagnosticPlugin plugin, bool remote)
        {
            var startInfo = new ProcessStartInfo("sleep", "30");
            // Drops any inherited SSH_CONNECTION, so a test run over SSH still yields a non-remote
            // child.
            startInfo.Environment.Remove("SSH_CONNECTION");
            if (remote)
            {
                startInfo.Environment["SSH_CONNECTION"] = "127.0.0.1 50000 127.0.0.1 22";
            }
            using var child = Process.Start(startInfo)!;
            try
            {
                return plugin.IsCommodityDiagnosticsSupported(child.Id);
            }
            finally
            {
                // Ends the child instead of leaving it asleep for 30 seconds.
                child.Kill();
            }
        }

        [Fact]
        public async Task KeyboardTest_UserRunsBothSubTestsAndPasses()
        {
            // Two answer lines cover the two sub-tests the user consumer runs; the last progress
            // update is expected at 100 and marked completed.
            var (results, progress, prompts) = await RunKeyboardTest(DiagConsumerEnum.DIAG_CONSUMER_USER, "y\ny\n");
            Assert.Contains("KeyboardIDM sub-test 1:", prompts);
            Assert.Contains("KeyboardIDM sub-test 2:", prompts);
            var result = Assert.Single(results);
            Assert.Equal(("Keyboard_K1", "Passed", true), (result.ItemId, result.Result.OverallResult.ResultString, result.Result.OverallResult.Result));
            Assert.Equal((100, true), (progress[^1].OverallProgress, progress[^1].IsDiagnosticCompleted));
        }

        [Fact]
        public async Task KeyboardTest_OtherConsumerRunsFunctionalTestOnly()
        {
            // The agent consumer gets only sub-test 1, so one answer line is enough.
            var (results, _, prompts) = await RunKeyboardTest(DiagConsumerEnum.DIAG_CONSUMER_AGENT, "y\n");
            Assert.Contains("sub-test 1:", prompts);
            Assert.DoesNotContain("sub-test 2", prompts);
            Assert.True(Assert.Single(results).Result.OverallResult.Result);
        }

        [Fact]
        public async Task KeyboardTest_FailsWhenAKeyDoesNotRespond()
        {
            // "n F5" fails sub-test 1, with the words after n becoming its error codes, and "y"
            // passes sub-test 2; one failed sub-test is expected to fail the overall result.
            var (results, _, _) = await RunKeyboardTest(DiagConsumerEnum.DIAG_CONSUMER_USER, "n F5\ny\n");
            var result = Assert.Single(results).Result.OverallResult;
            Assert.Equal(("Failed", false), (result.ResultString, result.Result));
        }

        [Theory]
        [InlineData("idiag.keyboard.test.layout")]
        [InlineData("IDIAG.Keyboard.Test.Layout")]
        public async Task KeyboardTest_RunsOnlyTheFilteredSubTests(string layoutKey)
        {
            // Both casings select sub-test 2, so keys are expected to match case-insensitively;
            // its Layout parameter shows in the prompt as Layout=US.
            var subTests = new List<SubTestInfo>
            {
                new() { Key = layoutKey, Parameters = { new() { Name = "Layout", Value = "US" } } },
                new() { Key = "idiag.keyboard.test.unknown" },
            };
            var (results, progress, prompts) = await RunKeyboardTest(DiagConsumerEnum.DIAG_CONSUMER_USER, "y\n", subTests);
            Assert.DoesNotContain("sub-test 1", prompts);
            Assert.Contains("KeyboardIDM sub-test 2 Layout=US:", prompts);
            // The unknown key is reported once as NotSupported instead of being prompted, and it
            // does not keep the overall result from being Passed.
            Assert.Equal(["idiag.keyboard.test.unknown"], progress.Where(update => update.Result == ResultType.NotSupported).Select(update => update.TestKey));
            Assert.Equal("Passed", Assert.Single(results).Result.OverallResult.ResultString);
            Assert.Equal((100, true), (progress[^1].OverallProgress, progress[^1].IsDiagnosticCompleted));
        }

        [Fact]
        public async Task KeyboardTest_ReportsAbsentAndDriverErrorDevicesWithoutResult()
        {
            // The device status check cuts each id after its first '_'. K9 matches no device, so
            // it is expected as NoDevices, and K2 is present with problem code 10, so it is
            // expected as DriverError. Neither gets a prompt or a result, so no answers are
            // needed.
            var (results, progress, prompts) = await RunKeyboardTest(DiagConsumerEnum.DIAG_CONSUMER_USER, "", itemIds: ["Keyboard_K9", "Keyboard_K2"]);
            Assert.Empty(results);
            Assert.Empty(prompts);
            Assert.Equal([(ResultType.NoDevices, "Keyboard_K9"), (ResultType.DriverError, "Keyboard_K2")], progress.Select(update => (update.Result, update.DeviceId)));
        }
    }
}
