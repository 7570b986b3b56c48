using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SymeBex.Interfaces;

namespace DravaFen.Services
{
    /// <summary>
    /// Writes each message as one line to its log file, or to the file passed with it. Writes are
    /// taken one at a time, so lines from different threads do not interleave, and a missing
    /// folder is created first.
    /// </summary>
    public class FileLoggingService : ILogger
    {
        private readonly FileInfo file;
        private readonly SemaphoreSlim sync = new SemaphoreSlim(1, 1);

        /// <summary>
        /// With append true new lines go after what the file already holds; with false the file is
        /// emptied here, so the log starts afresh.
        /// </summary>
        public FileLoggingService(FileInfo file, bool append)
        {
            this.file = file ?? throw new ArgumentNullException(nameof(file));
            if (!append && file.Exists)
            {
                file.Delete();
            }
        }

        /// <summary>
        /// A logger without a file of its own: each message goes to the file passed with it.
        /// </summary>
        public FileLoggingService()
        {
        }

        public Task LogAsync(string data)
        {
            return LogAsync(data, file);
        }

        public async Task LogAsync(string data, FileInfo file)
        {
            await sync.WaitAsync().ConfigureAwait(false);
            try
            {
                Directory.CreateDirectory(file.DirectoryName);
                await File.AppendAllTextAsync(file.FullName, data + Environment.NewLine).ConfigureAwait(false);
            }
            finally
            {
                sync.Release();
            }
        }
    }
}
