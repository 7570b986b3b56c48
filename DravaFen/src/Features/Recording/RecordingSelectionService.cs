/*
 * Sends recording start and stop requests to one of two recorders: a topside recorder that is
 * given a directory on each start, or an internal recorder, chosen by UseRayfin. Both recorders'
 * state and duration events are marshalled through the dispatcher into this object's properties,
 * so whichever recorder reports last sets the shown state. Each real state change re-evaluates
 * both commands' CanExecute and re-raises RecordingStateChanged. Switching UseRayfin starts or
 * stops the internal recorder's IsRecording timer.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using DravaFen.Features.Rayfin;
using SymeBex.Enums;
using SymeBex.Interfaces;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace DravaFen.Features.Recording
{
    public class RecordingSelectionService : ObservableObject
    {
        private readonly IDispatcher dispatcher;
        private readonly IDialogService dialogService;
        /// <summary>
        /// Invoked at every topside start, so a directory changed between recordings takes effect
        /// on the next one.
        /// </summary>
        private readonly Func<System.IO.DirectoryInfo> recordingDirectory;
        private readonly SoldeNiaRecorder topsideRecorder;

        private TimeSpan recordingDuration;
        private RecordingStates recordingState;
        private RelayCommand startCmd;
        private RelayCommand stopCmd;

        private bool useRayfin = false;

        public RecordingSelectionService(SoldeNiaRecorder topsideRecorder, RayfinInternalRecorder rayfinInternalRecorder, IDispatcher dispatcher, IDialogService dialogService, Func<System.IO.DirectoryInfo> recordingDirectory)
        {
            this.topsideRecorder = topsideRecorder;
            this.dispatcher = dispatcher;
            this.dialogService = dialogService;
            this.recordingDirectory = recordingDirectory;

            RayfinInternalRecorder = rayfinInternalRecorder;

            // Connect onto the topside and internal recorders
            topsideRecorder.RecordingStateChanged += (s, e) => { dispatcher.Invoke(() => RecordingState = e); };
            // Both recorders feed the same properties, and each update goes through the dispatcher
            // so that bindings and command notifications run on the dispatcher's thread.
            rayfinInternalRecorder.RecordingStateChanged += (s, e) => { dispatcher.Invoke(() => RecordingState = e); };
            topsideRecorder.RecordingDurationChanged += (s, e) => { dispatcher.Invoke(() => RecordingDuration = e); };
            rayfinInternalRecorder.RecordingDurationChanged += (s, e) => { dispatcher.Invoke(() => RecordingDuration = e); };
        }

        public event EventHandler<RecordingStates> RecordingStateChanged;

        public TimeSpan RecordingDuration { get => recordingDuration; private set => Set(ref recordingDuration, value); }
        [JsonIgnore]
        public RecordingStates RecordingState
        {
            get => recordingState;
            private set
            {
                // Set returns false when the value is unchanged, so commands and listeners are
                // notified only on an actual transition.
                if (Set(ref recordingState, value))
                {
                    StartCmd.RaiseCanExecuteChanged();
                    StopCmd.RaiseCanExecuteChanged();
                    RecordingStateChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// Created lazily on first access, and enabled only while the state is Stopped.
        /// </summary>
        [JsonIgnore]
        public RelayCommand StartCmd => startCmd ?? (startCmd = new RelayCommand(async () =>
        {
            if (!UseRayfin)
            {
                topsideRecorder.Directory = recordingDirectory();
                await topsideRecorder.StartAsync().ConfigureAwait(false);
            }
            else
            {
                string response = await RayfinInternalRecorder.StartAsync().ConfigureAwait(false);

                // Leading and trailing double quotes are removed before the text is compared with
                // the two messages shown to the user; any other reply is not reported.
                response = response.Trim('"');
                if (response == "Storage is full. Cannot record any more videos" || response == "Cannot start recording while RDI is in progress")
                {
                    await Console.Out.WriteLineAsync(response);
                    dialogService.Show(response, "Northwind", System.Windows.MessageBoxButton.OK);
                }
            }

        }, () => RecordingState == RecordingStates.Stopped, false));

        /// <summary>
        /// Enabled while Connected or Started. After the chosen recorder stops, the duration is
        /// reset to zero here, not by a recorder event.
        /// </summary>
        [JsonIgnore]
        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(async () =>
        {
            if (!UseRayfin)
            {
                await topsideRecorder.StopAsync().ConfigureAwait(false);
            }
            else
            {
                await RayfinInternalRecorder.StopAsync().ConfigureAwait(false);
            }
            RecordingDuration = TimeSpan.Zero;

        }, () => RecordingState == RecordingStates.Connected || RecordingState == RecordingStates.Started, false));

        public RayfinInternalRecorder RayfinInternalRecorder { get; }

        public bool UseRayfin
        {
            get => useRayfin; set
            {
                // Setting the same value returns early, so the timer is never started or stopped
                // twice in a row by this setter.
                if (useRayfin == value)
                {
                    return;
                }
                useRayfin = value;
                if (useRayfin)
                {
                    RayfinInternalRecorder.StartIsRecordingTimer();
                }
                else
                {
                    RayfinInternalRecorder.StopIsRecordingTimer();
                }
            }
        }
    }
}
