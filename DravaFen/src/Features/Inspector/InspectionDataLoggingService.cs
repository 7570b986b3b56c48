/*
 * Records incoming relay messages to a CSV data file while recording is on, and writes start, stop
 * and split notices to a separate operation log. StartAsync builds the file path from a template
 * or a timestamp, creates the folder and enables recording; StopAsync disables it. SplitAsync
 * moves later writes to a new file with a four-digit numbered suffix. The notification handler
 * writes every message to the current path, so path and isStarted are shared between the public
 * calls and the event.
 */
using ExifLibrary;
using SoldeNia.Core.Interfaces;
using SymeBex.Interfaces;
using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DravaFen.Features.Inspector
{
    public class InspectionDataLoggingService
    {
        private readonly ILogger dataLogger;
        private readonly ILogger operationLogger;
        private readonly IPathParsingService pathParsingService;
        private readonly ITimeSourceService timeSource;
        private int currentFileIndex = 0;
        private bool isStarted;
        private string path;
        public string Path
        {
            get { return path; }
        }

        public InspectionDataLoggingService(INotifier dataRelayService, ILogger dataLogger, ILogger operationLogger, IPathParsingService pathParsingService,
            ITimeSourceService timeSource)
        {
            // Subscribed for the lifetime of the service; messages are dropped by the handler
            // whenever recording is off.
            dataRelayService.Notify += ReceiveNotification;
            this.dataLogger = dataLogger;
            this.operationLogger = operationLogger;
            this.pathParsingService = pathParsingService;
            this.timeSource = timeSource;
        }

        public void SetPath(string path)
        {
            this.path = path;
        }

        public async Task SplitAsync()
        {
            // The index is reset to 0 by StartAsync, so the first split produces suffix _0001.
            currentFileIndex++;

            // check there's already a suffix in the current name, cut it out
            var r = new Regex(@"_\d{4}\.");
            // A path like "run_0001.csv" becomes "run.csv" before the new suffix is added, giving
            // "run_0002.csv" rather than "run_0001_0002.csv".
            var match = r.Match(path);
            if (match.Success)
            {
                path = path.Replace(match.Value, ".");
            }

            // update with current suffix
            var currentFilename = System.IO.Path.GetFileNameWithoutExtension(path);
            var newFilename = currentFilename + "_" + currentFileIndex.ToString("D4");
            // Only the file name is renamed; the directory stays as it is, even when it contains the
            // same text.
            path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), newFilename + System.IO.Path.GetExtension(path));

            SetPath(path);

            // log
            await operationLogger.LogAsync("Splitting data file " + path);
        }

        public async Task StartAsync(DirectoryInfo directory, string fileTemplate)
        {
            // sanitize incoming data
            fileTemplate = fileTemplate?.Trim(new char[] { '/', '\\' });

            var date = timeSource.Now();
            var dateStamp = date.ToString("yyyyMMdd-HHmmss");

            // With no template the name follows the pattern yyyyMMdd-HHmmss-data.csv from the time
            // source.
            var defaultFilename = dateStamp + "-data.csv";
            var filename = !string.IsNullOrEmpty(fileTemplate) ? fileTemplate + ".csv" : defaultFilename;
            var fullName = pathParsingService.Parse(System.IO.Path.Combine(directory.FullName, filename));

            // ensure the directory exists
            if (!Directory.Exists(System.IO.Path.GetDirectoryName(fullName)))
            {
                // A failure to create the folder is only written to the console, and starting
                // continues.
                try
                {
                    _ = Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fullName) ?? string.Empty);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }

            currentFileIndex = 0;

            SetPath(fullName);

            // log
            await operationLogger.LogAsync("Started recording data " + fullName);

            // Set last, so messages that arrive before the start notice is logged are ignored.
            isStarted = true;
        }

        public async Task StopAsync()
        {
            // log
            await operationLogger.LogAsync("Stopped recording data " + path);

            isStarted = false;
        }

        private void ReceiveNotification(object sender, NotifyEventArgs e)
        {
            if (!isStarted)
            {
                return;
            }

            // The write is not awaited, so the handler returns before the message is stored.
            dataLogger.LogAsync(e.Message, new FileInfo(path));
        }
    }
}
