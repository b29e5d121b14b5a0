/*
 * Adapts the keyboard diagnostic wrapper to the common diag wrapper helper, reporting results
 * through the wrapper's result string rather than through a callback or a result list.
 */
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common.Utilities.Helpers;
using KeyBoardDiagnosticWrapper;
using System.Text.RegularExpressions;

namespace Torritix.TechHub.Plugins
{
    internal class KeyboardDiagWrapperHelper : EmptyDiagWrapperHelper
    {
        private readonly KeyBoardDiagWrapper _wrapper;

        public KeyboardDiagWrapperHelper()
        {
            _wrapper = new KeyBoardDiagWrapper();
        }

        public override string GetResultsString()
        {
            // Keyboard doesn't use a callback, just return the result string obtained from RunTest.
            return _wrapper.TestResults;
        }

        public override List<string> GetValidItemIds()
        {
            // Greedy matching puts group 1 between the last two commas on a line, and since '.'
            // stops at line breaks each line gives at most one id; for example "a,b,c,d" yields
            // "c", and lines with fewer than two commas yield nothing.
            Regex regex = new(@".*,(.*),.*");
            return (from m
                    in regex.Matches(_wrapper.GetConfiguration())
                    select
                        m.Groups[1].Value).ToList();
        }

        public override List<DiagResultInfo> GetResultList()
        {
            return [];
        }

        public bool Run(int testCase, string itemId)
        {
            // Clean results before running the test
            _wrapper.TestResults = "";
            // Clearing TestResults first means GetResultsString returns only this run's output.
            return _wrapper.RunTest(testCase, itemId);
        }

        public override bool Run(int testCase, string itemId, RunTestCallback RunTestcb)
        {
            // Should never run
            return false;
        }
    }
}
