using System;
using System.Threading.Tasks;

namespace DravaFen.API.Interfaces
{
    public interface IRecorder
    {
        /// <summary>
        /// The bool argument accompanies each change of IsRecording.
        /// </summary>
        event EventHandler<bool>? IsRecordingChanged;

        bool IsRecording { get; }

        string GetFilename();

        string GetStatus();

        void SetFilename(string filename);

        Task StartAsync();

        Task StopAsync();
    }
}
