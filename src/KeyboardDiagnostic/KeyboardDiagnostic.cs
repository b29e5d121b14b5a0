/*
 * Runs the keyboard diagnostic for each keyboard device and reports progress and a pass/fail
 * result per device. RunKeyboardTestAsync decides which sub tests apply, stores the content filter
 * and UI engine proxy in fields, gets device states from the base class, and calls RunTestAsync
 * once per usable device. RunTestAsync asks the UI engine to run each sub test, polls once per
 * second until it returns a status, and folds the statuses into one result. Overall progress is
 * carried between devices in a field, so devices must be run in order through one
 * RunKeyboardTestAsync call.
 */
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Common;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.Data.Types.Devices;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Common.Utilities.WindowsPlatform;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Google.Protobuf.WellKnownTypes;
using UIEngine;
using Utilities;
using static Torritix.TechHub.Common.Utilities.BaseClasses.BaseDiagnostic;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Keyboard Diagnostic plugin.
    /// </summary>
    [Plugin(Id, Name, Version = Version, Description = Description)]
    public class KeyboardDiagnostic : BaseDiagnosticPlugin
    {
        /// <summary>
        ///     Plugin guid.
        /// </summary>
        private const string Id = "{145f6394-b994-43b0-ba30-969e9ba3bb78}";

        /// <summary>
        ///     Plugin name.
        /// </summary>
        private const string Name = "Keyboard Diagnostics Plugin";

        /// <summary>
        ///     log file id
        /// </summary>
        private const string LogId = "KeyDiag";

        /// <summary>
        ///     Plugin version.
        /// </summary>
        private const string Version = "1.0.0.0";

        /// <summary>
        ///     Plugin description.
        /// </summary>
        private const string Description = "Run keyboard diagnostic test";

        /// <summary>
        /// Set by the catch block in RunTestAsync and read by its finally block, which clears it so
        /// the next device starts with it false.
        /// </summary>
        private bool hasExceptionOccured = false;

        // Device driver wrapper
        private IDiagWrapperHelper _keyboardWrapper;

        /// <summary>
        /// Taken from the arguments in RunKeyboardTestAsync before any device runs; when it is
        /// null, RunTestAsync runs no sub tests and the device keeps its default failing result.
        /// </summary>
        private uiEngineServerInterfaces UiEngineInterfaceProxy;

        // Keyboard sub test applicable flags
        private enum AvailableKeyboardTests
        {
            /// <summary>
            /// These values are stored in ApplicableKeyboardTests and passed into the
            /// DIAGNOSTIC_INFO entries built by GetKeyBoardDiagnostics.
            /// </summary>
            KeyboardTest = 1,
            KeyboardLayoutTest = 2,
        }

        /// <summary>
        ///     Construct a new <see cref="KeyboardDiagnostic" />.
        /// </summary>
        /// <param name="agent">The parent agent.</param>
        public KeyboardDiagnostic(IAgent agent) : base(LogId, KeyboardDiagnosticInfo.Guid)
        {
            // Telemetry collection is handed entirely to this retriever, which shares the plugin's
            // log.
            _retriever= new KeyboardRetriever(_log);
            _log.Verbose("Constructed KeyboardDiagnostic");
        }

        /// <summary>
        /// Returns a list of item ids to find devices for in the Device Manager
        /// </summary>
        /// <param name="diagnosticId">Diagnostic GUID</param>
        /// <returns>The list of valid item ids</returns>
        public override List<string> GetItemIds(Guid diagnosticId)
        {
            // Each valid id from the wrapper helper is exposed with a "Keyboard_" prefix, so a
            // helper id of "X" is returned as "Keyboard_X".
            var itemIdMapper = new ItemIdMapper(KeyboardWrapper);
            return itemIdMapper.GetValidItemIds();
        }

        private IDiagWrapperHelper KeyboardWrapper
        {
            get
            {
                // Creates the helper on first access; later accesses return the same instance.
                LazyInitializer.EnsureInitialized(ref _keyboardWrapper, () =>
                    new KeyboardDiagWrapperHelper());
                return _keyboardWrapper;
            }
        }

        private IKeyboardRetriever _retriever;

        public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            // Delegates to the retriever built in the constructor.
            return _retriever.CollectData(cancellationToken);
        }

        public override bool IsCommodityDiagnosticsSupported(int ProcessID)
        {
            // Keyboard tests are refused when the given process is in a remote desktop session,
            // because they need the local keyboard.
            if (RDPHelper.IsRemoteSession(ProcessID))
            {
                _log.Verbose("Cannot run Keyboard test in Remote session");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Gets the Keyboard test name.
        /// </summary>
        /// <returns>string</returns>
        private string GetTestName()
        {
            // Also used as the display name of the KeyboardTest sub test and of the progress
            // updates for missing or failing devices.
            return "Keyboard - Functional Tests";
        }

        /// <summary>
        /// Gets the Keyboard test key.
        /// </summary>
        /// <returns>string</returns>
        private string GetTestKey()
        {
            // Result key of the KeyboardTest sub test; the content filter matches sub test entries
            // against keys like this one.
            return "idiag.keyboard.test";
        }

        // Internal error message string when testing throws an exception.
        internal const string ErrorMessage = "Failure during the Keyboard Diagnostic.";
        internal const string CollectErrorMessage = "Failure executing the Keyboard Telemetry Data Collection.";

        /// <summary>
        /// Name passed to the UI engine when a sub test is started.
        /// </summary>
        internal const string IdmName = "KeyboardIDM";


        /// <summary>
        /// The available Keyboard tests in IF
        /// </summary>
        private Dictionary<string, int> ApplicableKeyboardTests = new Dictionary<string, int>();
        /// <summary>
        /// Overall percentage reached by the devices already tested; RunTestAsync adds the next
        /// device's share to it.
        /// </summary>
        private int? lastOverallProgressReported = 0;

        /// <summary>
        /// Applicable filtered subtests from content
        /// </summary>
        private List<SubTestInfo> _filteredSubTests = new List<SubTestInfo>();

        /// <summary>
        ///     Run the Keyboard test.
        /// </summary>        
        /// <param name="itemIDs">List of Keyboard Item Ids.</param>
        /// <param name="arguments">Keyboard diagnostic arguments.</param>
        /// <param name="progress">Progress reporter.</param>
        /// <param name="cancellationToken">A token that can be used to request cancellation of the run.</param>
        /// <returns>The diagnostic result.</returns>
        [DiagnosticMethod]
        private async Task<List<DiagnosticsDatatypeItem<KeyboardDiagnosticResult>>> RunKeyboardTestAsync(List<string> itemIDs, KeyboardDiagnosticArguments arguments, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {
            // Holds one entry for each device that was actually tested; missing devices and
            // devices with driver errors only get progress updates.
            List<DiagnosticsDatatypeItem<KeyboardDiagnosticResult>> results = new List<DiagnosticsDatatypeItem<KeyboardDiagnosticResult>>();
            // Per-run state is reset here because the same plugin instance can be run more than
            // once.
            ApplicableKeyboardTests.Clear();
            lastOverallProgressReported = 0;
                        
            // The functional test always applies.
            ApplicableKeyboardTests.Add("KeyboardTest", (int)AvailableKeyboardTests.KeyboardTest);
            if(arguments.DiagConsumer == UIEngine.DiagConsumerEnum.DIAG_CONSUMER_USER)
            {
                // The layout test is added only for the user consumer, so any other consumer that
                // asks for it in the filter gets a NotSupported entry in RunTestAsync.
                ApplicableKeyboardTests.Add("KeyboardLayoutTest", (int)AvailableKeyboardTests.KeyboardLayoutTest);
            }
             
            // Get the filtered subtests from content
            _filteredSubTests = arguments.SubTests;

            // The loop below treats Item1 as the device id, a false Item2 as a missing device and
            // a true Item3 as a driver error.
            var devicesFiltered= GetDeviceStatus(
                                        new KeyboardDiagnosticResult().Metadata.GetDatatypeGuid(),
                                        itemIDs,
                                        progress,
                                        GetTestName(),
                                        GetTestKey(),
                                        arguments.AppProcessId,
                                        WindowsNativeConstants.GUID_DEVCLASS_KEYBOARD,
                                        false);

            // With no devices the run ends with an empty list and no sub test progress.
            if(!devicesFiltered.Any())
            {
                return results;
            }

            // Device indices are 1-based, so the last device has deviceIndex equal to
            // totalDeviceCount.
            int deviceIndex = 1;
            int totalDeviceCount = devicesFiltered.Count();
            UiEngineInterfaceProxy = arguments.UiEngineInterfaceProxy;

            foreach (var device in devicesFiltered)
            {
                // Share of the run finished once this device is done, using integer truncation:
                // device 2 of 3 gives (int)(200 / 3.0) = 66.
                int overallProgress = (int)(deviceIndex * 100.0 / totalDeviceCount);
                // Devices that were skipped still advance deviceIndex, so the later devices'
                // percentages stay correct.
                if (!device.Item2)
                {
                    SendNoDeviceProgressUpdate(progress, GetTestName(), GetTestKey(), device.Item1, overallProgress);
                    deviceIndex++;
                    continue;
                }

                if (device.Item3)
                {
                    SendDeviceDriverErrorProgressUpdate(progress, GetTestName(), GetTestKey(), overallProgress, device.Item1);
                    deviceIndex++;
                    continue;
                }

                // The await runs before the timestamp argument is evaluated, so each item is
                // stamped when its test has finished.
                results.Add(new DiagnosticsDatatypeItem<KeyboardDiagnosticResult>(await RunTestAsync(arguments.GetDiagnosticType(), device.Item1, progress, deviceIndex, totalDeviceCount, cancellationToken), device.Item1, DateTimeOffset.UtcNow));
                deviceIndex++;
            }

            return results;
        }

        /// <summary>
        /// Get the Keyboard sub tests(IF) which will be applicable.
        /// </summary>
        private List<DIAGNOSTIC_INFO> GetKeyBoardDiagnostics()
        {
            // The list follows the order of ApplicableKeyboardTests, which sets the order in which
            // RunTestAsync runs the sub tests.
            var keyboardDiagnosticInfo = new List<DIAGNOSTIC_INFO>();
            foreach (var test in ApplicableKeyboardTests)
            {
                switch (test.Value)
                {
                    case (int)AvailableKeyboardTests.KeyboardTest:
                        // The functional entry reuses the plugin's test name and key, and its
                        // value comes from the applicable-tests dictionary.
                        keyboardDiagnosticInfo.Add(new DIAGNOSTIC_INFO(GetTestName(),
                                                                        "D1001",
                                                                        ApplicableKeyboardTests["KeyboardTest"],
                                                                        "Keyboard_D1001",
                                                                        true,
                                                                        GetTestKey()));
                        break;
                    case (int)AvailableKeyboardTests.KeyboardLayoutTest:
                        // The layout entry's key is the one RunTestAsync checks before copying
                        // filter parameters to the UI engine.
                        keyboardDiagnosticInfo.Add(new DIAGNOSTIC_INFO("Keyboard Layout Test",
                                                                        "D1002",
                                                                        ApplicableKeyboardTests["KeyboardLayoutTest"],
                                                                        "Keyboard_Layout_D1002",
                                                                        true,
                                                                        "idiag.keyboard.test.layout"));
                        break;
                }
            }
            return keyboardDiagnosticInfo;
        }


        /// <summary>
        /// Helper class for mapping DTP item IDs to diagnostic-specific IDs
        /// </summary>
        private class ItemIdMapper
        {
            /// <summary>
            /// Maps the prefixed id back to the id the wrapper helper reported.
            /// </summary>
            private readonly Dictionary<string, string> _itemIdMap;
            private readonly IDiagWrapperHelper _wrapperHelper;
            public ItemIdMapper(IDiagWrapperHelper wrapperHelper)
            {
                _wrapperHelper = wrapperHelper;
                // The map is built once, from the wrapper helper's ids at construction time.
                _itemIdMap = CreateItemIdMap();
            }

            private Dictionary<string, string> CreateItemIdMap()
            {
                var validItemIds = _wrapperHelper.GetValidItemIds();
                // ToDictionary throws if the helper reports the same id twice, because the
                // prefixed keys would collide.
                return validItemIds.ToDictionary(x => "Keyboard_" + x, x => x);
            }
            public List<string> GetValidItemIds()
            {
                return _itemIdMap.Keys.ToList();
            }

            public string GetItemIdMappedValue(string dtpItemId)
            {
                // Ids not produced by this mapper throw instead of returning null.
                if (!_itemIdMap.TryGetValue(dtpItemId, out string supportedItemIdForDevice))
                {
                    throw new InvalidOperationException("Invalid DTP item id " + dtpItemId);
                }
                return supportedItemIdForDevice;
            }
        }
        /// <summary>
        /// Runs every applicable sub test on one device and returns its combined result;
        /// deviceIndex and totalDeviceCount are used only to scale and finish the overall progress.
        /// </summary>
        private async Task<KeyboardDiagnosticResult> RunTestAsync(KeyboardDiagnosticType diagnosticType, string itemId, IProgress<ProgressUpdate> progress, int deviceIndex, int totalDeviceCount, CancellationToken cancellationToken)
        {
            // The result starts as a failure with an empty string and changes only when an outcome
            // is evaluated.
            var result = new KeyboardDiagnosticResult()
            {
                DiagnosticType = diagnosticType,
                OverallResult = new DiagnosticResult()
                {
                    Iteration = 1,
                    TotalIterations = 1,
                    Result = false,
                    ResultString = string.Empty,
                }
            };

            // progress data to report
            var progressData = new ProgressUpdate()
            {
                OverallProgress = 0,
                Progress = 0,
                StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
                TestName = GetTestName(),
                Result = ResultType.Waiting,
                ResultKey = BaseDiagnostic.GetMappedResultKey(ResultType.Waiting),
                DeviceId = itemId
            };


            // Run task in threadpool thread.
            return await Task.Run(async () =>
            {
                try
                {
                    // The first report carries Waiting and 0% before any sub test starts.
                    progress?.Report(progressData.Clone()); // first report indicates scan is starting, this is expected to finish before setting start time.

                    // log function start
                    _log.Debug($"{nameof(KeyboardDiagnostic)}: Starting execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done");

                    // Replaced by the filtered count when content supplies a filter, so progress
                    // steps match the sub tests that actually run.
                    int subTestCount = ApplicableKeyboardTests.Count; // use this for overall progress calculation
                    var testResultKeys = new List<string>();
                    var errorCodes = new List<string>();

                    bool bIsValid = false;

                    int subTestNumber = 0;

                    if (UiEngineInterfaceProxy != null)
                    {
                        List<DIAGNOSTIC_INFO> diagnosticInfo = GetKeyBoardDiagnostics();
                        if (_filteredSubTests?.Count > 0)
                        {
                            // Keeps only sub tests whose key matches a filter entry, ignoring
                            // case; an empty or null filter keeps all applicable tests.
                            diagnosticInfo = diagnosticInfo.Where(subtest => _filteredSubTests.Any(subtestConfig => string.Equals(subtestConfig.Key, subtest.DiagTestKey, StringComparison.OrdinalIgnoreCase))).ToList();
                            subTestCount = diagnosticInfo.Count;

                            _log.Info("Applied filter on the SubTests");

                            foreach (var subTestInfo in _filteredSubTests)
                            {
                                // Filter entries with no matching applicable sub test, such as the
                                // layout test requested by a non-user consumer, add a NotSupported
                                // key and a NotApplicable progress update.
                                if (!diagnosticInfo.Where(s => string.Equals(s.DiagTestKey, subTestInfo.Key, StringComparison.OrdinalIgnoreCase)).Any())
                                {
                                    testResultKeys.Add(GetMappedResultKey(ResultType.NotSupported));
                                    SendNotSupportedProgressUpdate(progress, "NotApplicable", subTestInfo.Key, "NotSupported", "NotApplicable");
                                }
                            }
                        }

                        foreach (var subTestDiagnosticInfo in diagnosticInfo)
                        {
                            subTestNumber++;
                            progressData.StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                            progressData.TestName = subTestDiagnosticInfo.DiagTestName;
                            progressData.TestKey = subTestDiagnosticInfo.DiagTestKey;
                            progressData.Progress = 0;
                            progressData.Result = ResultType.Running;
                            progressData.Duration = null;
                            progressData.StatusCode = subTestDiagnosticInfo.DiagId;
                            progressData.REKey = subTestDiagnosticInfo.REKey;
                            progress?.Report(progressData.Clone()); // update data to show the sub test has started

                            // Parameters are sent only for the layout test; every other sub test
                            // gets an empty list.
                            List<SubTestParam> SubParams = new List<SubTestParam>(); //will fill this with subtest params if filtered subtest is of keyboard layout type and send along with diaginfo.subtest id

                            if (_filteredSubTests?.Count > 0)
                            {
                                var subTestInfo = _filteredSubTests.Where(x => string.Equals(x.Key, subTestDiagnosticInfo.DiagTestKey, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                                if (subTestInfo.Key.Equals("idiag.keyboard.test.layout", StringComparison.OrdinalIgnoreCase))
                                {
                                    foreach (var param in subTestInfo?.Parameters)
                                    {
                                        SubParams.Add(new SubTestParam()
                                        {
                                            Name = param.Name,
                                            Value = param.Value
                                        });
                                    }
                                }
                            }
                            // The sub test id is narrowed to ushort for the UI engine call.
                            await UiEngineInterfaceProxy.InvokeUI(IdmName, (ushort)subTestDiagnosticInfo.SubTestId, "0", SubParams, cancellationToken);

                            // wait for the test to end
                            string testStatus = "";                        
                            // An empty status means the sub test is still running; the wait checks
                            // once per second, and cancelling the token throws from Task.Delay and
                            // ends up in the catch block as a failure.
                            do
                            {
                                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);                            
                                testStatus = await UiEngineInterfaceProxy.GetTestStatus();
                            }
                            while (testStatus == "");

                            // The status text is mapped to a result type and key for the progress
                            // report; the raw status is also kept for the overall result below.
                            progressData.Result = GetMappedResultType(testStatus);
                            progressData.ResultKey = GetMappedResultKey(progressData.Result);
                            progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                            progressData.Progress = 100; // test ended


                            // Each finished sub test adds an equal integer share: with 3 sub tests
                            // 100 / 3 is 33, so the steps are 33, 66 and 99.
                            int fixedIndividualTestProgress = subTestNumber * (100 / subTestCount);
                            // The device's share is scaled by the device count and added to
                            // earlier devices: with 2 devices and 2 sub tests the steps are 25 and
                            // 50, then 75 and 100.
                            progressData.OverallProgress = lastOverallProgressReported + (fixedIndividualTestProgress / totalDeviceCount);                   

                            // don't set iscomplete parameter unless all sub test are done scanning
                            if (subTestNumber == subTestCount)
                            {
                                // On a device's last sub test, completion is flagged for every
                                // device except the last; on the last device it is flagged only
                                // when the total reached 100.
                                if (deviceIndex < totalDeviceCount || progressData.OverallProgress == 100)
                                {
                                    progressData.IsDiagnosticCompleted = true;
                                }
                            }
                           
                            testResultKeys.Add(testStatus);
                            // A null error-code list from the UI engine is treated as empty.
                            errorCodes.AddRange(await UiEngineInterfaceProxy.GetTestErrorCodes() ?? new List<string>());


                            progress?.Report(progressData.Clone());

                            _log.Debug($"{nameof(KeyboardDiagnostic)}: Current execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done");

                            // Marks that at least one sub test ran; NotSupported keys alone never
                            // set this.
                            bIsValid = true;
                           
                        }

                        // overall progress calculations
                        lastOverallProgressReported = progressData.OverallProgress;

                        // top level result value
                        if (bIsValid && testResultKeys.Count > 0)
                        {
                            (result.OverallResult.ResultString, result.OverallResult.Result) = BaseDiagnostic.EvaluateOverallResult(testResultKeys);
                        }
                        else
                        {
                            // Reached when no sub test ran, for example when the filter removed
                            // them all, so the device is reported as NoDevices and progress jumps
                            // to its share: device 1 of 4 gives 25.
                            progressData.Result = ResultType.NoDevices;
                            progressData.ResultKey = GetMappedResultKey(progressData.Result);
                            lastOverallProgressReported = (int)(deviceIndex * 1.0 / totalDeviceCount * 100);    
                            progressData.IsDiagnosticCompleted = true;
                            progress?.Report(progressData.Clone());
                            (result.OverallResult.ResultString, result.OverallResult.Result) = BaseDiagnostic.EvaluateOverallResult(new List<string> { progressData.ResultKey });
                        }
                    }

                }
                catch (Exception e)
                {
                    // Any exception, cancellation included, turns the device result into Failed,
                    // and progress is set to the device's full share.
                    progressData.Result = ResultType.Failed;
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    lastOverallProgressReported = (int)(deviceIndex * 1.0 / totalDeviceCount * 100);
                    // The flag lets the finally block send the final Failed report with the
                    // progress computed here.
                    hasExceptionOccured = true;
                    (result.OverallResult.ResultString, result.OverallResult.Result) = BaseDiagnostic.EvaluateOverallResult(new List<string> { progressData.ResultKey });
                    _log.Error(ErrorMessage).Debug($"The keyboard diagnostic failed: {e.Message}, {e.InnerException}, {e.StackTrace}");
                }
                finally
                {
                    // On the last device, a run that ended below 100, such as 99 from three sub
                    // tests, is raised to 100 and marked complete.
                    if (deviceIndex == totalDeviceCount && !(progressData.OverallProgress == 100) && !hasExceptionOccured)
                    {
                        progressData.IsDiagnosticCompleted = true;
                        progressData.OverallProgress = 100;
                        progress?.Report(progressData.Clone());
                    }
                    // After an exception, a closing Failed update is always sent and marked
                    // complete, using the progress computed in the catch block.
                    if (hasExceptionOccured)
                    {
                        progressData.OverallProgress = lastOverallProgressReported;
                        progressData.Result = ResultType.Failed;
                        progressData.ResultKey = GetMappedResultKey(progressData.Result);
                        progressData.IsDiagnosticCompleted = true;
                        progress?.Report(progressData.Clone());
                    }
                    // Cleared here because the field is shared by every device in the run.
                    hasExceptionOccured = false;
                    _log.Info($"{nameof(KeyboardDiagnostic)}: Completed execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done with result {progressData.ResultKey}");
                }

                // On success this is the evaluated result; after an exception it is the Failed
                // outcome from the catch block.
                return result;
            }, cancellationToken);
        }
    }
}
