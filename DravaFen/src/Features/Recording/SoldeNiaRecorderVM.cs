/*
 * View model that mirrors a SoldeNiaRecorder's settings for binding and saved settings. Setters
 * store a changed value and forward it to the recorder when there is one. Recorder change events
 * come back through the dispatcher into the same setters, where Set returns false for an equal
 * value, so an echo stops there. The single-argument JSON constructor builds a recorder-less
 * instance that only holds values, and ApplySettingsAsync copies them onto a live instance.
 * RecordingState decides when the start and stop commands can run.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Standard.Interfaces;
using SymeBex.Attributes;
using SymeBex.DVR.Services;
using SymeBex.Enums;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using Size = System.Drawing.Size;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;


namespace DravaFen.Features.Recording
{
    /// <summary>
    /// ViewModel for controlling the SoldeNiaRecorder and updating the UI
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class SoldeNiaRecorderVM : ObservableObject, ISetting, IId
    {
        private const int DefaultSplitTime = 15;
        private readonly IDialogService dialogService;
        private readonly SoldeNiaRecorder recorder;
        private readonly RecordingStatsService recordingStatsService;
        /// <summary>
        /// Initial values only; the full constructor overwrites several of them from the recorder.
        /// </summary>
        private int bitrate = 1;
        private int currentBuffer;
        private string encoderValue;
        private double framerate;
        private bool isEmbeddingAudio = true;
        private bool isSmartEncoding = true;
        /// <summary>
        /// Replaced in the full constructor by the stats service's value.
        /// </summary>
        private int maxBuffer = 200;
        private TimeSpan recordingDuration;
        private RecordingStates recordingState;
        private bool reevaluateTagsOnSplit;
        private Size resolution;
        private bool restartOnFailure;
        private RelayCommand startCmd;
        private RelayCommand stopCmd;
        private int previousSplitTime = DefaultSplitTime;
        private int splitTime = DefaultSplitTime;

        /// <summary>
        /// Used for deserialization: there is no recorder, so setters only store values and the
        /// list properties return null.
        /// </summary>
        [JsonConstructor]
        public SoldeNiaRecorderVM(int id)
        {
            Id = id;
        }

        [PreferredConstructor]
        public SoldeNiaRecorderVM(int id, SoldeNiaRecorder recorder, IDispatcher dispatcher, IDialogService dialogService, RecordingStatsService recordingStatsService) : this(id)
        {
            if (recorder == null)
            {
                throw new ArgumentNullException("recorder", "SoldeNiaRecorder must not be null");
            }

            this.recorder = recorder;
            this.dialogService = dialogService;
            this.recordingStatsService = recordingStatsService ?? throw new ArgumentNullException("recordingStatsService");

            // Written to the field directly, so the value is not sent back to the stats service.
            maxBuffer = recordingStatsService.GetMaxBuffer();

            // These go through the setters, so each value that differs from the field's initial
            // value is also written back to the recorder. IsEmbeddingAudio, IsSmartEncoding,
            // RestartOnFailure and ReevaluateTagsOnSplit keep their defaults until the recorder
            // raises their events.
            Encoder = recorder.Encoder;
            Bitrate = recorder.Bitrate;
            Resolution = recorder.Resolution;
            FrameRate = recorder.FrameRate;
            SplitTimeMinutes = recorder.SplitTimeMinutes;

            // Keep updates in sync
            recorder.BitrateChanged += (s, e) => { dispatcher.Invoke(() => Bitrate = e); };
            recorder.EncoderChanged += (s, e) => { dispatcher.Invoke(() => Encoder = e); };
            recorder.Error += Recorder_Error;
            recorder.FrameRateChanged += (s, e) => { dispatcher.Invoke(() => FrameRate = e); };
            recorder.IsEmbeddingAudioChanged += (s, e) => { dispatcher.Invoke(() => IsEmbeddingAudio = e); };
            recorder.IsSmartEncodingChanged += (s, e) => { dispatcher.Invoke(() => IsSmartEncoding = e); };
            recorder.RecordingStateChanged += (s, e) => { dispatcher.Invoke(() => RecordingState = e); };
            recorder.ResolutionChanged += (s, e) => { dispatcher.Invoke(() => Resolution = e); };
            recorder.RestartOnFailureChanged += (s, e) => { dispatcher.Invoke(() => RestartOnFailure = e); };
            recorder.RecordingDurationChanged += (s, e) => { dispatcher.Invoke(() => RecordingDuration = e); };
            // Forwarded directly, without the dispatcher, unlike the property updates.
            recorder.FileCompleted += (s, e) => { FileCompleted?.Invoke(s, e); };
            recorder.SplitTimeMinutesChanged += (s, e) => { dispatcher.Invoke(() => SplitTimeMinutes = e); };
            recorder.ReevaluateTagsOnSplitChanged += (s, e) => { dispatcher.Invoke(() => ReevaluateTagsOnSplit = e); };
            recordingStatsService.BufferChanged += (s, e) => { dispatcher.Invoke(() => CurrentBuffer = e); };
        }

        public event EventHandler<string> FileCompleted;

        public int Bitrate
        {
            get { return bitrate; }
            // The same pattern is used by the other forwarding setters: stop if unchanged, stop if
            // there is no recorder, otherwise push the value to the recorder.
            set { if (!Set(ref bitrate, value)) { return; } if (recorder == null) { return; } recorder.Bitrate = value; }
        }
        public int CurrentBuffer
        {
            get { return currentBuffer; }
            private set { Set(ref currentBuffer, value); }
        }
        public string Encoder
        {
            get { return encoderValue; }
            set { if (!Set(ref encoderValue, value)) { return; } if (recorder == null) { return; } recorder.Encoder = value; }
        }
        [JsonIgnore]
        public IEnumerable<string> Encoders => recorder?.Encoders;
        public double FrameRate
        {
            get { return framerate; }
            set { if (!Set(ref framerate, value)) { return; } if (recorder == null) { return; } recorder.FrameRate = value; }
        }
        [JsonIgnore]
        public IEnumerable<double> FrameRates => recorder?.FrameRates;
        [PrimaryKey]
        public int Id { get; set; }
        [JsonIgnore]
        public IEnumerable<IPreviewInput> Inputs => recorder?.Inputs;
        public bool IsEmbeddingAudio
        {
            get { return isEmbeddingAudio; }
            set { if (!Set(nameof(IsEmbeddingAudio), ref isEmbeddingAudio, value)) { return; } if (recorder == null) { return; } recorder.IsEmbeddingAudio = value; }
        }
        /// <summary>
        /// Has no backing field; the RecordingState setter raises its change notification.
        /// </summary>
        public bool IsRecording => recorder?.IsRecording ?? false;
        public bool IsSmartEncoding
        {
            get { return isSmartEncoding; }
            set { if (!Set(ref isSmartEncoding, value)) { return; } if (recorder == null) { return; } recorder.IsSmartEncoding = value; }
        }
        public int MaxBuffer
        {
            get { return maxBuffer; }
            // Forwards to the stats service rather than the recorder.
            set { if (!Set(ref maxBuffer, value)) { return; } recordingStatsService?.SetMaxBuffer(value); }
        }
        public string Path => recorder?.Path;
        public string ProjectPath => recorder?.ProjectPath;
        [JsonIgnore]
        public TimeSpan RecordingDuration
        {
            get { return recordingDuration; }
            private set { Set(nameof(RecordingDuration), ref recordingDuration, value); }
        }
        [JsonIgnore]
        public RecordingStates RecordingState
        {
            get { return recordingState; }
            private set
            {
                // Command availability depends on the state, so both commands are re-evaluated on
                // every change.
                if (Set(nameof(RecordingState), ref recordingState, value))
                {
                    StartCmd.RaiseCanExecuteChanged();
                    StopCmd.RaiseCanExecuteChanged();
                    RaisePropertyChanged("IsRecording");
                }
            }
        }
        public bool ReevaluateTagsOnSplit
        {
            get { return reevaluateTagsOnSplit; }
            set { if (!Set(nameof(ReevaluateTagsOnSplit), ref reevaluateTagsOnSplit, value)) { return; } if (recorder == null) { return; } recorder.ReevaluateTagsOnSplit = value; }
        }
        public Size Resolution
        {
            get { return resolution; }
            set { if (!Set(ref resolution, value)) { return; } if (recorder == null) { return; } recorder.Resolution = value; }
        }
        [JsonIgnore]
        public IEnumerable<Size> Resolutions => recorder?.Resolutions;
        public bool RestartOnFailure
        {
            get { return restartOnFailure; }
            set { if (!Set(nameof(RestartOnFailure), ref restartOnFailure, value)) { return; } if (recorder == null) { return; } recorder.RestartOnFailure = value; }
        }
        public int SplitTimeMinutes
        {
            get { return splitTime; }
            set
            {
                if (!Set(nameof(SplitTimeMinutes), ref splitTime, value)) { return; } if (recorder == null) { return; } recorder.SplitTimeMinutes = value;
            }
        }
        [JsonIgnore]
        public RelayCommand StartCmd => startCmd ?? (startCmd = new RelayCommand(async () => await recorder.StartAsync().ConfigureAwait(false), () => RecordingState == RecordingStates.Idle || RecordingState == RecordingStates.Stopped));
        [JsonIgnore]
        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(async () => await recorder.StopAsync().ConfigureAwait(false), () => RecordingState == RecordingStates.Starting || RecordingState == RecordingStates.Recording));

        /// <summary>
        /// The argument must be a SoldeNiaRecorderVM or the cast throws. IsSmartEncoding is applied
        /// before Encoder. An empty encoder falls back to the last entry in Encoders. All work is
        /// synchronous, so the task is already completed.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            SoldeNiaRecorderVM other = (SoldeNiaRecorderVM)clone;

            IsSmartEncoding = other.IsSmartEncoding;

            Encoder = other.Encoder;
            if (string.IsNullOrEmpty(Encoder))
            {
                Encoder = Encoders.Last();
            }

            Bitrate = other.Bitrate;
            Resolution = other.Resolution;
            FrameRate = other.FrameRate;
            SplitTimeMinutes = other.SplitTimeMinutes;
            ReevaluateTagsOnSplit = other.ReevaluateTagsOnSplit;
            RestartOnFailure = other.RestartOnFailure;

            IsEmbeddingAudio = other.IsEmbeddingAudio;
            MaxBuffer = other.MaxBuffer;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Compares by reference, so only this exact recorder instance matches.
        /// </summary>
        public bool HasThisRecorder(SoldeNiaRecorder rec)
        {
            return recorder == rec;
        }

        /// <summary>
        /// Shows each recorder error in a dialog with only an OK button.
        /// </summary>
        private void Recorder_Error(object sender, string e)
        {
            dialogService.Show(e, "SoldeNia", MessageBoxButton.OK);
        }
    }
}
