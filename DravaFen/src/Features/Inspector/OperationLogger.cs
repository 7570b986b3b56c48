/*
 * Wraps another logger so that LogAsync(data) writes a timestamped line to operationlog.csv in the
 * current inspection directory, while the overload that takes a file passes straight through.
 */
using SoldeNia.Core.Interfaces;
using SymeBex.Interfaces;
using System.IO;
using System.Threading.Tasks;

namespace DravaFen.Features.Inspector
{
    public class OperationLogger : ILogger
    {
        private readonly ILogger logger;
        private readonly ITimeSourceService timeSource;

        public OperationLogger(ILogger logger, ITimeSourceService timeSource)
        {
            this.logger = logger;
            this.timeSource = timeSource;
        }

        public DirectoryInfo InspectionDirectory { get; set; }

        public Task LogAsync(string data)
        {
            // Until InspectionDirectory is set, entries are dropped and a completed task is
            // returned.
            if (InspectionDirectory == null)
            {
                return Task.CompletedTask;
            }

            // Each line is the timestamp, a comma, then data, for example "<timestamp>,Recording
            // started".
            return logger.LogAsync(timeSource.Now().ToString("yyyy-MM-dd HHmmss.fff") + ',' + data, new FileInfo(Path.Combine(InspectionDirectory.FullName, "operationlog.csv")));
        }

        public Task LogAsync(string data, FileInfo file)
        {
            return logger.LogAsync(data, file);
        }
    }
}
