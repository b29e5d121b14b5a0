// Stand-in for the UI engine that shows a keyboard test to the person at the machine: it prompts on a TextWriter
// and reads the person's answer from a TextReader ("y": passed; else failed, the further words being the error codes).
namespace UIEngine
{
    public enum DiagConsumerEnum
    {
        DIAG_CONSUMER_USER,
        DIAG_CONSUMER_AGENT,
    }

    public class SubTestParam
    {
        public string Name { get; set; } = "";

        public string Value { get; set; } = "";
    }

    public class uiEngineServerInterfaces
    {
        private readonly TextReader _input;
        private readonly TextWriter _output;
        private string _testStatus = "";
        private List<string> _errorCodes = new();

        public uiEngineServerInterfaces(TextReader input, TextWriter output)
        {
            _input = input;
            _output = output;
        }

        public async Task InvokeUI(string idmName, ushort subTestId, string deviceIndex, List<SubTestParam> subTestParams, CancellationToken cancellationToken)
        {
            _testStatus = "";
            var parameters = string.Concat(subTestParams.Select(param => $" {param.Name}={param.Value}"));
            await _output.WriteLineAsync($"{idmName} sub-test {subTestId}{parameters}: did every key respond? (y, or n and the keys that failed)");
            var answer = (await _input.ReadLineAsync(cancellationToken))?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];
            var passed = answer.FirstOrDefault() == "y";
            _errorCodes = passed ? new() : answer.Skip(1).ToList();
            _testStatus = passed ? "Passed" : "Failed";
        }

        public Task<string> GetTestStatus() => Task.FromResult(_testStatus);

        public Task<List<string>> GetTestErrorCodes() => Task.FromResult(_errorCodes);
    }
}

namespace Utilities
{
    public class DIAGNOSTIC_INFO
    {
        public DIAGNOSTIC_INFO(string diagTestName, string diagId, int subTestId, string reKey, bool isApplicable, string diagTestKey)
        {
            DiagTestName = diagTestName;
            DiagId = diagId;
            SubTestId = subTestId;
            REKey = reKey;
            DiagTestKey = diagTestKey;
        }

        public string DiagTestName { get; }

        public string DiagId { get; }

        public int SubTestId { get; }

        public string REKey { get; }

        public string DiagTestKey { get; }
    }
}
