using SoldeNia.Core.Interfaces;
using SymeBex.Interfaces;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DravaFen.Features.Inspector
{
    /// <summary>
    /// An event logger that writes events to a file.
    /// </summary>
    public class EventLogger
    {
        /// <summary>
        /// The logger to use.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// The path parsing service to use.
        /// </summary>
        private readonly IPathParsingService pathParsingService;

        /// <summary>
        /// The time source to use.
        /// </summary>
        private readonly ITimeSourceService timeSource;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventLogger"/> class.
        /// </summary>
        /// <param name="logger">The logger to use.</param>
        /// <param name="pathParsingService">The path parsing service to use.</param>
        /// <param name="timeSource">The time source to use.</param>
        public EventLogger(ILogger logger, IPathParsingService pathParsingService, ITimeSourceService timeSource)
        {
            this.logger = logger;
            this.pathParsingService = pathParsingService;
            this.timeSource = timeSource;
        }

        /// <summary>
        /// Takes an event. This will result in a log entry being written
        /// of the following format {yyyy-MM-dd HHmmss.fff},{eventName},{note}{data}
        /// </summary>
        /// <param name="directory">The directory to write the log to.</param>
        /// <param name="filename">The name of the log file.</param>
        /// <param name="eventName">The name of the event.</param>
        public async Task<bool> TakeEventAsync(string directory, string filename, string eventName)
        {
            // Delegates with an empty note, so the entry carries only the timestamp and event name
            // before the data.
            return await TakeEventAsync(directory, filename, eventName, string.Empty);
        }

        /// <summary>
        /// Takes an event. This will result in a log entry being written
        /// of the following format {yyyy-MM-dd HHmmss.fff},{eventName},{note}{data}
        /// </summary>
        /// <param name="directory">The directory to write the log to.</param>
        /// <param name="filename">The name of the log file.</param>
        /// <param name="eventName">The name of the event.</param>
        /// <param name="note">A note.</param>
        public async Task<bool> TakeEventAsync(string directory, string filename, string eventName, string note)
        {
            // Delegates with empty data; the line then ends right after the note.
            return await TakeEventAsync(directory, filename, eventName, note, string.Empty);
        }

        /// <summary>
        /// Takes an event. This will result in a log entry being written
        /// of the following format {yyyy-MM-dd HHmmss.fff},{eventName},{note}{data}
        /// </summary>
        /// <param name="directory">The directory to write the log to.</param>
        /// <param name="filename">The name of the log file.</param>
        /// <param name="eventName">The name of the event.</param>
        /// <param name="note">A note.</param>
        /// <param name="data">Any data stored as timestamped name/value pairs.</param>
        public async Task<bool> TakeEventAsync(string directory, string filename, string eventName, string note, string data)
        {
            // The timestamp comes from the injected time source, not the system clock, so entries
            // follow whatever clock that service supplies.
            return await TakeEventAsync(timeSource.Now(), directory, filename, eventName, note, data);
        }

        /// <summary>
        /// Takes an event. This will result in a log entry being written
        /// of the following format {yyyy-MM-dd HHmmss.fff},{eventName},{note}{data}
        /// </summary>
        /// <param name="timestamp">The timestamp of the event.</param>
        /// <param name="directory">The directory to write the log to.</param>
        /// <param name="filename">The name of the log file.</param>
        /// <param name="eventName">The name of the event.</param>
        /// <param name="note">A note.</param>
        /// <param name="data">Any data stored as timestamped name/value pairs.</param>
        public async Task<bool> TakeEventAsync(DateTime timestamp, string directory, string filename, string eventName, string note, string data)
        {
            // A default DateTime means no timestamp was supplied, so the time source's current
            // time stands in for it.
            if (timestamp == default)
            {
                timestamp = timeSource.Now();
            }

            // The combined path goes through the path parser first, so any template in the
            // directory or file name is expanded before the extension check.
            string filePath = pathParsingService.Parse(Path.Combine(directory, filename), true, default(DateTime));
            // The check is case sensitive: a name ending in ".CSV" still gets ".csv" appended,
            // giving "log.CSV.csv".
            if (!filePath.EndsWith(".csv"))
            {
                filePath += ".csv";
            }

            // ensure the directory exists
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                // A failure to create the directory is only written to the console; the log call
                // below still runs and meets whatever the logger does with a missing folder.
                try
                {
                    _ = Directory.CreateDirectory(Path.GetDirectoryName(filePath) ?? string.Empty);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }

            // Data is appended straight after the note with no separator, because data built from
            // event fields already begins with a comma.
            await logger.LogAsync($"{timestamp.ToString("yyyy-MM-dd HHmmss.fff")},{eventName},{note}{data}", new FileInfo(filePath));

            // Returns true once the logger call completes; a failed directory creation does not
            // change the result.
            return true;
        }
    }
}
