/*
 * Plays a network audio stream through an MPLATFORMLib file object and, when separate saving is
 * switched on, records it to an MP3 file with a writer object. The writer's target is set via
 * SetPath or SetDirectory, and StartRecording attaches the writer to the playing input. Both
 * objects raise events whose COM payloads are released in the handlers here, and a "close" event
 * from the input stops the writer.
 */
using GalaSoft.MvvmLight.CommandWpf;
using MPLATFORMLib;
using Newtonsoft.Json;
using SoldeNia.Core.Interfaces;
using SymeBex;
using System;
using System.Runtime.InteropServices;

namespace DravaFen.Features.Inspector
{
    public class InspectorAudioService
    {
        private readonly MWriterClass audioWriter;
        private readonly ITimeSourceService timeSource;
        private RelayCommand<bool> toggleSaveCmd;

        public InspectorAudioService(ITimeSourceService timeSource)
        {
            this.timeSource = timeSource;
            AudioInput = new MFileClass();
            audioWriter = new MWriterClass();
            AudioInput.OnEventSafe += AudioInput_OnEventSafe;
            audioWriter.OnEventSafe += AudioWriter_OnEventSafe;
        }

        public MFileClass AudioInput { get; }
        public string Path { get; private set; }
        public bool SaveAsSeparateFile { get; set; }

        /// <summary>
        /// The command only sets SaveAsSeparateFile; it is created on first use and kept out of
        /// JSON output.
        /// </summary>
        [JsonIgnore]
        public RelayCommand<bool> ToggleSaveCmd => toggleSaveCmd ??= new RelayCommand<bool>(v => SaveAsSeparateFile = v, false);

        public bool IsConnected()
        {
            this.AudioInput.FileStateGet(out eMState state, out _);
            return state == eMState.eMS_Running;
        }

        public bool IsRecording()
        {
            audioWriter.ObjectStateGet(out eMState writerState);
            return writerState == eMState.eMS_Running;
        }

        public void OpenAudioStream(string address)
        {
            // The current stream is stopped before the new address is set and played.
            this.AudioInput.FilePlayStop(0);

            this.AudioInput.FileNameSet(address, @"network.low_delay=true");
            this.AudioInput.FilePlayStart();
        }

        public void SetDirectory(string directory)
        {
            // The file name is the current time as HHmmss, so two calls in the same second target
            // the same file.
            SetPath(() => $@"{directory}\{timeSource.Now():HHmmss}.mp3");
        }

        public void SetPath(Func<string> path)
        {
            var newPath = path.Invoke();
            Path = newPath;
            // The writer is configured for MP3 output with libmp3lame and no video codec.
            audioWriter.WriterNameSet(newPath, " format='mp3' video::codec='null' audio::codec='libmp3lame'");
        }

        public void Split(string path)
        {
            audioWriter.WriterNameSet(path, string.Empty);
        }

        public void StartRecording(string path)
        {
            // When SaveAsSeparateFile is off, nothing is recorded and the path is unchanged.
            if (SaveAsSeparateFile)
            {
                SetPath(() => path);
                audioWriter.ObjectStart(this.AudioInput);
            }
        }

        public void StopRecording()
        {
            audioWriter.ObjectClose();
        }

        private void AudioInput_OnEventSafe(string bsChannelID, string bsEventName, string bsEventParam, object pEventObject)
        {
            if (bsEventParam == "close")
            {
                StopRecording();
            }

            if (pEventObject != null)
            {
                // Each event object is released at once so COM references do not build up across
                // events.
                Marshal.ReleaseComObject(pEventObject);
            }
        }

        private void AudioWriter_OnEventSafe(string bsChannelID, string bsEventName, string bsEventParam, object pEventObject)
        {
            if (pEventObject != null)
            {
                Marshal.ReleaseComObject(pEventObject);
            }
        }
    }
}
