/*
 * Watches a folder and its subfolders for created or changed entries. On each event it totals the
 * sizes of the files directly in that folder and raises LimitExceeded when the total passes
 * GBLimit. No events are raised until SetFolder has been given a folder that exists.
 */
using System;
using System.IO;
using System.Linq;

namespace SymeBex.DVR.Services
{
    public class FolderWatcherService
    {
        private readonly FileSystemWatcher watcher;
        private DirectoryInfo folder;

        public FolderWatcherService()
        {
            watcher = new FileSystemWatcher { NotifyFilter = (NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess) };
            watcher.IncludeSubdirectories = true;
            watcher.Changed += Watcher_Changed;
            watcher.Created += Watcher_Changed;
        }

        public event EventHandler LimitExceeded;

        public float GBLimit { get; set; } = 100;

        public DirectoryInfo FolderToWatch => folder;

        public void SetFolder(DirectoryInfo folder)
        {
            this.folder = folder;
            // For a null or missing folder, events are switched off and Path is left as it was,
            // because assigning a missing directory to FileSystemWatcher.Path throws.
            if (folder?.Exists == true)
            {
                watcher.Path = folder.FullName;
                watcher.EnableRaisingEvents = true;
            }
            else
                watcher.EnableRaisingEvents = false;
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (folder?.Exists != true) return;

            try
            {      
                var files = folder.GetFiles();
                // The total is in decimal gigabytes. For example, 150,000,000,000 bytes gives
                // 150.0, which is over the default limit of 100, so the event fires. Any failure
                // while listing the folder is ignored, and no event is raised for that change.
                var directorySizeInGB = files.Sum(f => f.Length) / 1000000000.0;
                if (directorySizeInGB > GBLimit)
                    LimitExceeded?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
            }
        }
    }
}
