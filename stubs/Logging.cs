// Stand-in for the TechHub SDK logger: writes "<logId> <Level>: <message>" to standard error.
namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        IDtpLog Error(string message);

        IDtpLog Debug(string message);

        IDtpLog Debug(Exception exception, string message);

        IDtpLog Info(string message);

        IDtpLog Verbose(string message);
    }

    public class DtpLog : IDtpLog
    {
        private readonly string _logId;

        public DtpLog(string logId)
        {
            _logId = logId;
        }

        public IDtpLog Error(string message) => Write("Error", message);

        public IDtpLog Debug(string message) => Write("Debug", message);

        public IDtpLog Debug(Exception exception, string message) => Write("Debug", $"{message}: {exception}");

        public IDtpLog Info(string message) => Write("Info", message);

        public IDtpLog Verbose(string message) => Write("Verbose", message);

        private IDtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"{_logId} {level}: {message}");
            return this;
        }
    }
}
