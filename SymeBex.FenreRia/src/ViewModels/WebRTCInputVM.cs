/*
 * Configures and controls a WebRTC live source as a preview input, tracking its state in a
 * three-valued IsStarted: null while starting, then true or false. Start splits the URL into a
 * signaling server and a stream name, sets the video and audio devices on the source and starts
 * it, logging any failure and falling back to false. StartAsync and StopAsync run Start and Stop
 * on the thread pool. The start command is enabled only when stopped and the stop command only
 * when started. A PropertyChanged handler rebuilds Summary from Url and the last resolution read
 * when the source's start state changed.
 */
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SymeBex.FenreRia.Interfaces;
using SymeBex.Attributes;
using SymeBex.Settings;
using SymeBex.FenreRia.Services;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SymeBex.FenreRia.ViewModels
{
    public class WebRTCInputVM : GalaSoft.MvvmLight.ObservableObject, IPreviewInputVM
    {
        #region Fields

        private readonly ILiveSource webRTC;

        private bool? isStarted = false;
        private RelayCommand startCmd;
        private RelayCommand stopCmd;

        private string summary;

        private string url;

        private string resolution;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Deserialization constructor; it sets only the id, leaving the live source and icon
        /// unset.
        /// </summary>
        [JsonConstructor]
        public WebRTCInputVM(int id)
        {
            Id = id;

        }

        /// <summary>
        /// Chains to the id constructor, then wires the live source and the summary updates.
        /// </summary>
        [PreferredConstructor]
        public WebRTCInputVM(
            int id,
            ILiveSource live,
            PathGeometry? icon) : this(id)
        {
            webRTC = live;
            Icon = icon;

            webRTC.IsStartedChanged += WebRTC_IsStartedChanged;

            PropertyChanged += (_, e) =>
            {
                // Summary's own change is skipped, so setting it here does not re-enter the
                // handler.
                if (e.PropertyName != nameof(Summary))
                {
                    var summary = $"Url: {Url}";
                    // resolution is a field assigned without notification, so a new value appears
                    // in Summary only after the next change to another property.
                    summary += $"\nResolution: {resolution}";
                    Summary = summary;
                }
            };
        }

        #endregion Constructors

        #region Properties

        public PathGeometry? Icon { get; }

        [PrimaryKey]
        public int Id { get; }
        [JsonIgnore]
        public string InputType => ToString();

        [Savable]
        public bool? IsStarted
        {
            get => isStarted;
            set
            {
                // Raised only on a real change, so a successful start, going from false to null to
                // true, fires it twice.
                if (Set(nameof(IsStarted), ref isStarted, value))
                {
                    IsStartedChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// Start runs on the thread pool; the command is disabled while IsStarted is null or true.
        /// </summary>
        [JsonIgnore]
        public RelayCommand StartCmd => startCmd ??
            (startCmd = new RelayCommand(
            execute: () => Task.Run(() => Start(Url)),
            canExecute: () => IsStarted is false));

        [JsonIgnore]
        public RelayCommand StopCmd => stopCmd ??
            (stopCmd = new RelayCommand(
            execute: async () => await Stop(),
            canExecute: () => IsStarted is true));

        public string Summary
        {
            get => summary;
            private set => Set(nameof(Summary), ref summary, value);
        }
        [Savable]
        public string Url
        {
            get => url;
            set => Set(nameof(Url), ref url, value);
        }

        #endregion Properties

        #region Methods

        public Task ActivateAsync() => StartAsync();

        public async Task ApplySettings(WebRTCInputVM clone)
        {
            Url = clone.Url;

            // A stopped clone does not stop this input; in that case only Url is copied.
            if (clone.IsStarted is true)
            {
                await StartAsync();
            }
        }

        public Size GetResolution() => webRTC.GetResolution();

        public async Task Start(string url)
        {
            // Null marks the start as in progress, which disables both commands.
            IsStarted = null;

            try
            {
                var (ServerUrl, Streamname) = BreakUrl(url);

                webRTC.DeviceSet("video", "WebRTC", $"signaling_server={ServerUrl}");
                webRTC.DeviceSet("video::line-in", Streamname, string.Empty);
                webRTC.DeviceSet("audio", "WebRTC", string.Empty);

                await webRTC.StartAsync().ConfigureAwait(false);
                IsStarted = true;
            }
            catch (ArgumentException e)
            {
                EventLog.WriteEntry("SoldeNia Stream", e.ToString() + "\n" + e.InnerException?.ToString(), EventLogEntryType.Information);
                IsStarted = false;
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("SoldeNia Stream", e.ToString() + "\n" + e.InnerException?.ToString(), EventLogEntryType.Information);
                IsStarted = false;
            }
        }

        public async Task StartAsync()
        {
            await Task.Run(() => Start(Url));
        }

        public async Task Stop()
        {
            // An exception from the source propagates and leaves IsStarted unchanged.
            await webRTC.StopAsync();
            IsStarted = false;
        }

        public async Task StopAsync()
        {
            await Task.Run(Stop);
        }

        public override string ToString() => "WebRTC";

        private static (string ServerUrl, string Streamname) BreakUrl(string url)
        {
            var match = Regex.Match(url, @"(https:\/\/.*\/.*)\/(.*)");

            if (match.Success)
            {
                return (match.Groups[1].Value, match.Groups[2].Value);
            }

            throw new ArgumentException("Url is improperly formatted.");
        }

        private void WebRTC_IsStartedChanged(object? sender, bool? e)
        {
            // The source's resolution is read on every start-state change, including stops.
            var size = GetResolution();
            resolution = $"{size.Width}x{size.Height}";
        }

        #endregion Methods

        #region Events

        public event EventHandler<bool?>? IsStartedChanged;

        #endregion Events
    }
}
