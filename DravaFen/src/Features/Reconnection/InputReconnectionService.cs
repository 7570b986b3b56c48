/*
 * Restarts a presentation input after it disconnects. A 15-second repeating timer looks up the
 * presentation sources, finds the channel with the input's stream key and restarts the input when
 * that channel streams on a different server or transport. A reconnect, an input stop or StopCmd
 * stops the polling. IsReconnecting tracks whether polling is active and is reported through both
 * PropertyChanged and IsReconnectingChanged.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using DravaFen.Features.Clients;
using DravaFen.ViewModels;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace DravaFen.Features.Reconnection
{
    public class InputReconnectionService : ObservableObject
    {
        private readonly string filename = "/logs/InputReconnectionService.csv";
        private readonly PresentationSourcesService presentationSourcesService;
        private bool isReconnecting;
        private RelayCommand stopCmd;
        private Timer inputTimer = new Timer(TimeSpan.FromSeconds(15).TotalMilliseconds) { AutoReset = true };
        private bool userStopped = false;
        public event EventHandler<bool> IsReconnectingChanged;

        public InputReconnectionService(PresentationInputVM input, PresentationSourcesService presentationSourcesService)
        {
            Input = input;
            this.presentationSourcesService = presentationSourcesService;

            input.Disconnected += Input_Disconnected;
            input.Connected += Input_Connected;
            input.IsStartedChanged += Input_IsStartedChanged;

            inputTimer.Elapsed += InputTimer_Elapsed;
        }

        public PresentationInputVM Input { get; }
        public bool IsReconnecting
        {
            get { return isReconnecting; }
            private set
            {
                // Set returns true only on a real change, so the event is not raised twice for the
                // same value.
                if (Set(nameof(IsReconnecting), ref isReconnecting, value))
                {
                    IsReconnectingChanged?.Invoke(this, value);
                }
            }
        }
        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(async () => await StopInputAsync()));

        /// <summary>
        /// Does nothing unless a presentation and a channel are selected, because polling matches
        /// on the current channel's stream key.
        /// </summary>
        public void StartReconnection()
        {
            if (Input.SelectedPresentation == null || Input.Channel == null)
            {
                return;
            }

            inputTimer.Start();
            IsReconnecting = true;
        }

        public async Task StopInputAsync()
        {
            StopReconnection();
            await Input.StopAsync();
        }
        public void StopReconnection()
        {
            inputTimer.Stop();
            IsReconnecting = false;
        }

        private void Input_Connected(object sender, EventArgs e)
        {
            StopReconnection();
        }
        private void Input_Disconnected(object sender, EventArgs e)
        {
            StartReconnection();
        }
        /// <summary>
        /// The value is nullable; only an explicit false stops reconnection, while true and null
        /// are ignored.
        /// </summary>
        private void Input_IsStartedChanged(object sender, bool? e)
        {
            if (e != false)
            {
                return;
            }

            StopReconnection();
        }
        private void Input_UserStopped(object sender, EventArgs e)
        {
            userStopped = true;
        }
        /// <summary>
        /// Each early return leaves the timer running, so the next tick tries again.
        /// </summary>
        private async void InputTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!IsReconnecting)
            {
                return;
            }

            var presentations = await presentationSourcesService.GetPresentationSourcesAsync();
            if (presentations == null || !presentations.Any())
            {
                return;
            }

            // The match is by stream key, so a channel that moved to another server is still
            // found.
            var channel = presentations.SelectMany(c => c.Channels)?.FirstOrDefault(c => c.Output.StreamKey == Input.Channel?.Output.StreamKey);
            if (channel == null)
            {
                return;
            }

            // A channel that is not streaming (or has no value) is retried on a later tick.
            if (!channel.Output.IsStreaming.GetValueOrDefault())
            {
                return;
            }

            // The same server and transport mean there is nothing to switch to, so polling stops
            // without restarting the input.
            if (Input.Channel.Output.Server.Address == channel.Output.Server.Address && Input.Channel.Output.TransmissionType == channel.Output.TransmissionType)
            {
                inputTimer.Stop();
                return;
            }

            Input.Channel = channel;

            // Checked again because StopReconnection may have run while the sources were being
            // fetched.
            if (!IsReconnecting)
            {
                return;
            }

            await Input.StartAsync(channel.Output.Server.Address, channel.Output.StreamKey, channel.Output.TransmissionType).ConfigureAwait(false);
        }
    }
}
