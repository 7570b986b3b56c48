/*
 * Launches a separate executable and passes it, as one quoted argument, a channel name built from
 * the file's base name and an instance number. Channel is only computed when Instance is set, so
 * Instance must be assigned before Run; otherwise the argument is an empty quoted string. Start
 * failures are swallowed. Dispose, also called from the finalizer, releases the Process object.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SoldeNia.Core.Desktop
{
    public class SoldeNiaApp : IDisposable
    {
        private string channel;
        private int instance;
        private Process myProc;

        public SoldeNiaApp(string filename)
        {
            this.Filename = filename;
            Title = Path.GetFileNameWithoutExtension(filename);
        }

        ~SoldeNiaApp()
        {
            Dispose();
        }

        public string Filename { get; set; }

        public string Title { get; set; }

        public int Instance
        {
            get
            {
                return instance;
            }

            set
            {
                instance = value;
                // Example: Filename C:\apps\Viewer.exe with Instance 2 gives Channel Viewer_2.
                // Title is read at this moment, so changing Title later does not change Channel.
                Channel = Title + "_" + Instance;
            }
        }

        public string Channel
        {
            get
            {
                return channel;
            }

            private set
            {
                channel = value;
            }
        }

        public void Run()
        {
            // Setup the process with the ProcessStartInfo class.
            ProcessStartInfo start = new ProcessStartInfo
            {
                FileName = Filename,              // Specify exe name.
                Arguments = "\"" + Channel + "\""       // Pass the channel name
            };

            // Start the process.
            myProc = new Process
            {
                StartInfo = start
            };

            try
            {
                myProc.Start();
            }
            catch
            {
                // ignored
            }
        }

        public void Kill()
        {
            // Asks the process to close by messaging its main window; Run must have been called
            // first so that myProc exists.
            myProc.CloseMainWindow();
        }

        public void Dispose()
        {
            myProc?.Dispose();
        }
    }
}
