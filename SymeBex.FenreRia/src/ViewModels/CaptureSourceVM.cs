/*
 * View model for a screen or window capture input that drives one FenreRiaSource. StartAsync maps
 * the chosen label to a capture device name, passes the chosen window handle for window capture,
 * names the source "Channel{Id}" and starts it. ApplySettings copies saved values, refreshes the
 * window list, matches the saved window by name or by equality, and starts if the saved copy was
 * running. A PropertyChanged handler rebuilds Summary after every other property change, and
 * IsStarted follows the source's IsStartedChanged event.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;

using Newtonsoft.Json;

using SoldeNia.Core.Models;

using SoldeNia.Standard.Attributes;
using SoldeNia.Standard.Extensions;
using SoldeNia.Standard.Interfaces;

using SymeBex.Attributes;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace SymeBex.FenreRia.ViewModels
{
    [Obfuscation(Exclude = true)]
    public class CaptureSourceVM : ObservableObject, IPreviewInputVM, ISetting, IId
    {
        /// <summary>
        /// Device names sent to DeviceSet in place of the two user-facing labels "Screen Capture"
        /// and "Window Capture".
        /// </summary>
        private const string ScreenCapture = "Medialooks DXGI/DX11 ScreenCapture";
        private const string WindowCapture = "Medialooks Windows Graphics Capture";

        private readonly IDispatcher dispatcher;

        private readonly FenreRiaSource livesource;
        private readonly ILogger logger;

        private readonly IWindowGrabber windowGrabber;

        /// <summary>
        /// Starts false and changes only through the source's IsStartedChanged event, not when
        /// StartAsync returns.
        /// </summary>
        private bool? isStarted = false;

        private bool loadByWindowName;

        private int monitor;

        private RelayCommand refreshWindowsCmd;

        private WindowDescription selectedWindow;

        private RelayCommand startCmd;

        private RelayCommand stopCmd;

        private string summary;

        private string videoDevice;

        /// <summary>
        /// Sets only Id; the services, the Icon, the Summary handler and the device list stay
        /// unset.
        /// </summary>
        [JsonConstructor]
        public CaptureSourceVM(int id) => Id = id;

        [PreferredConstructor]
        public CaptureSourceVM(int id,
                               FenreRiaSource livesource,
                               IDispatcher dispatcher,
                               IWindowGrabber windowGrabber,
                               ILogger logger) : this(id)
        {
            this.livesource = livesource;
            // Only the dispatcher is checked for null; the other services are stored as given.
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            this.windowGrabber = windowGrabber;
            this.logger = logger;
            Icon = Application.Current.TryFindResource("Display") as System.Windows.Media.PathGeometry;
            livesource.IsStartedChanged += (_, e) =>
            {
                IsStarted = e;
            };

            // Summary's own change is skipped so the handler does not run again on its own update.
            // Example: "Window Capture" with a window named "Editor" selected gives three lines
            // ending in "By Window Name: True". Any other device, or no window selected, gives the
            // type line and "Monitor: n".
            PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(Summary))
                {
                    string summary = "Type: " + VideoDevice;
                    if (VideoDevice == "Window Capture" && SelectedWindow != null)
                    {
                        summary += "\nWindow: " + (SelectedWindow?.Name ?? string.Empty);
                        summary += $"\nBy Window Name: {LoadByWindowName}";
                    }
                    else
                    {
                        summary += $"\nMonitor: {Monitor}";
                    }

                    Summary = summary;
                }
            };
            VideoDevices.AddRange(GetCaptureDevices());
        }

        public event EventHandler<bool?> IsStartedChanged;

        [JsonIgnore]
        public System.Windows.Media.PathGeometry Icon { get; }

        [PrimaryKey]
        public int Id { get; set; }

        [JsonIgnore]
        public string InputType => ToString();

        public bool? IsStarted
        {
            get => isStarted;
            set
            {
                if (Set(ref isStarted, value))
                {
                    IsStartedChanged?.Invoke(this, value);
                }
            }
        }

        public bool LoadByWindowName
        {
            get => loadByWindowName;
            set => Set(ref loadByWindowName, value);
        }

        public int Monitor
        {
            get => monitor;
            set => Set(ref monitor, value);
        }

        /// <summary>
        /// One index per connected screen, counting from 0.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<int> Monitors => Enumerable.Range(0, Screen.AllScreens.Length);

        [JsonIgnore]
        public RelayCommand RefreshWindowsCmd => refreshWindowsCmd ?? (refreshWindowsCmd = new RelayCommand(RefreshWindows));

        public WindowDescription SelectedWindow
        {
            get => selectedWindow;
            set => Set(ref selectedWindow, value);
        }

        /// <summary>
        /// For window capture, enabled only once a window is chosen; for any other label, once a
        /// device is set.
        /// </summary>
        [JsonIgnore]
        public RelayCommand StartCmd => startCmd ?? (startCmd = new RelayCommand(Start, () => VideoDevice == "Window Capture" ? SelectedWindow != null : VideoDevice != null));

        [JsonIgnore]
        public RelayCommand StopCmd => stopCmd ?? (stopCmd = new RelayCommand(async () => await StopAsync().ConfigureAwait(false)));

        public string Summary
        {
            get => summary;
            private set => Set(ref summary, value);
        }

        [JsonIgnore]
        public ObservableCollection<string> VideoDevices { get; } = [];

        public string VideoDevice
        {
            get => videoDevice;
            set => Set(ref videoDevice, value);
        }

        public async Task ApplySettings(CaptureSourceVM item)
        {
            VideoDevice = item.VideoDevice;
            Monitor = item.Monitor;
            if (!string.IsNullOrEmpty(VideoDevice) && VideoDevice == "Window Capture")
            {
                // The refresh is awaited, so the window list is current before the window lookup
                // below runs.
                await dispatcher.Invoke(RefreshWindowsAsync);
            }

            LoadByWindowName = item.LoadByWindowName;

            // By name, the saved window is looked up by Name among the current windows, and no
            // match sets SelectedWindow to null. Otherwise the saved object must be contained in
            // Windows by equality, or SelectedWindow keeps its current value.
            if (LoadByWindowName)
            {
                SelectedWindow = Windows.FirstOrDefault(w => w.Name == item.SelectedWindow?.Name);
            }
            else if (item.SelectedWindow != null && Windows.Contains(item.SelectedWindow))
            {
                SelectedWindow = item.SelectedWindow;
            }

            // A window capture without a matched window stops here, so it is not started even if
            // the saved copy was running.
            if (!string.IsNullOrEmpty(VideoDevice) && VideoDevice == "Window Capture" && SelectedWindow == null)
            {
                return;
            }

            // A null IsStarted in the saved copy counts as not started.
            if (item.IsStarted.GetValueOrDefault())
            {
                await StartAsync();
            }
        }

        public Task ApplySettingsAsync(object clone)
        {
            return ApplySettings((CaptureSourceVM)clone);
        }

        [JsonIgnore]
        public ObservableCollection<WindowDescription> Windows { get; } = [];

        public void RefreshWindows()
        {
            // The dispatcher call's result is not awaited, so the list may still be updating when
            // this returns.
            dispatcher.Invoke(RefreshWindowsAsync);
        }

        private async Task RefreshWindowsAsync()
        {
            // Each entry from the grabber becomes a WindowDescription built from its Value and its
            // Key as text.
            IEnumerable<WindowDescription> newWindows = (await windowGrabber.GetWindowsAsync()).Select(w => new WindowDescription(w.Value, w.Key.ToString()));
            Windows.MakeEqualTo(newWindows);
        }

        /// <summary>
        /// async void so the RelayCommand can call it; exceptions from StartAsync are not caught
        /// here.
        /// </summary>
        public async void Start()
        {
            await StartAsync().ConfigureAwait(false);
        }

        [RemoteCommand]
        [Alias("StartVideoInput")]
        public async Task StartAsync()
        {
            // A running source is stopped before it is reconfigured, so starting again acts as a
            // restart.
            if (IsStarted.GetValueOrDefault())
            {
                await StopAsync().ConfigureAwait(false);
            }

            string device = VideoDevice;
            if (device == "Screen Capture")
            {
                device = ScreenCapture;
            }

            if (device == "Window Capture")
            {
                device = WindowCapture;
            }

            await logger.LogAsync("Setting : " + device);
            try
            {
                // Errors from DeviceSet are swallowed, and the start goes on with the device the
                // source already has.
                livesource.DeviceSet("Video".ToLower(), device, string.Empty);
            }
            catch
            {
                //Ignored. this throws on FenreRia - PI
            }

            // Tests the label held in VideoDevice, not the mapped device name.
            if (VideoDevice == "Window Capture" && SelectedWindow != null)
            {
                await logger.LogAsync("Setting handle: " + SelectedWindow.WindowHandle);
                livesource.PropsSet("device::capture.follow_window_by_handle", SelectedWindow.WindowHandle);
            }

            await logger.LogAsync("Starting: " + device);
            livesource.ObjectNameSet($"Channel{Id}");
            await livesource.StartAsync().ConfigureAwait(false);
        }

        [RemoteCommand]
        public async Task StopAsync()
        {
            await livesource.StopAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the screen-capture label whatever VideoDevice holds; InputType reports this
        /// value.
        /// </summary>
        public override string ToString()
        {
            return "Screen Capture";
        }

        private IEnumerable<string> GetCaptureDevices()
        {
            yield return "Screen Capture";
            yield return "Window Capture";
        }
    }
}
