/*
 * A view model for one network video input. It takes an IPv4 address or a stream URI, sets up the
 * decoder and transport options, and hands them to the media file object to start playback.
 * Connect and auto-detect commands go through StartAsync, which turns a bare IPv4 address into an
 * RTSP URI and then calls InitializeVideoAsync. The file object's start and stop events feed back
 * into IsStarted, HasVideo and a 500 ms stats timer. A property-changed hook keeps the Parameters
 * string in step with the low-latency, decoder and transport settings, and rebuilds the Summary
 * text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Standard.Interfaces;
using DravaFen.Features.Recording;
using SymeBex.Attributes;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using SymeBex.FenreRia.Services;
using Size = System.Drawing.Size;

namespace DravaFen.Features.EthernetInput
{
    [Obfuscation(Exclude = true)]
    public class EthernetInputVM : ObservableObject, ISetting, IId, IPreviewInputVM
    {
        protected readonly IDialogService dialog;
        private readonly IDispatcher dispatcher;
        private readonly SoldeNiaFileClass fileClass;

        private readonly ILogger logger;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a pool thread, so StatsTimer_Elapsed runs off the
        /// UI thread every 500 ms while the stream is started.
        /// </summary>
        private readonly Timer statsTimer = new()
            { Interval = TimeSpan.FromMilliseconds(500).TotalMilliseconds };

        private bool advancedMode;

        private RelayCommand autoDetectConnectCmd;

        private float buffer;

        private string cameraName;

        private RelayCommand connectCmd;

        private RelayCommand disconnectCmd;

        private string fullStats;

        private bool hasVideo;

        private string ipAddress;

        private bool isLowLatencyMode = true;

        /// <summary>
        /// IsStarted has three states: false is idle, null is connecting, and true is running.
        /// Connect and auto-detect need exactly false, and stop/disconnect need exactly true, so no
        /// command can run while a connection attempt is in progress.
        /// </summary>
        private bool? isStarted = false;

        private string resolution;

        private string rtspRTSPAddress;

        private string parameters = string.Empty;

        private string selectedDecoder = "Nvidia";

        private string selectedFramerate = "Auto";

        private MPLATFORMLib.eMFCC pixelFormat = MPLATFORMLib.eMFCC.eMFCC_YV12;

        private KeyValuePair<string, Size> selectedResolution;

        private string stats;

        private RelayCommand stopCmd;

        private string summary;

        private string transport = "Default";

        private string userEnteredAddress;

        private string videoCodec;

        /// <summary>
        /// Json.NET builds instances through this constructor. It sets only Id and leaves the
        /// services null, so such an instance only carries settings for ApplySettingsAsync to copy.
        /// </summary>
        [JsonConstructor]
        public EthernetInputVM(int id)
        {
            Id = id;
        }

        /// <summary>
        /// The dispatcher is the only dependency with no null check. The PropertyChanged hook is
        /// attached before SelectedDecoder and SelectedFramerate are assigned, so those assignments
        /// already run SetParameters and rebuild the summary.
        /// </summary>
        [PreferredConstructor]
        public EthernetInputVM(int id, SoldeNiaFileClass mFileClass, IDialogService dialog, ILogger logger,
            IDispatcher dispatcher)
            : this(id)
        {
            fileClass = mFileClass ?? throw new ArgumentNullException(nameof(mFileClass));
            this.dialog = dialog ?? throw new ArgumentNullException(nameof(dialog));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.dispatcher = dispatcher;
            MPLATFORMLib.CoMColorsClass pl = new MPLATFORMLib.CoMColorsClass();
            // The colour plugin is registered at index 0 of the file object's plugin list before
            // any stream is started.
            fileClass.PluginsAdd(pl, 0);
            fileClass.IsStartedChanged += FileClass_IsStartedChanged;
            fileClass.Connected += (_, __) => { HasVideo = true; };
            fileClass.Disconnected += (_, __) => { HasVideo = false; };
            PropertyChanged += EthernetInputVM_PropertyChanged;

            statsTimer.Elapsed += StatsTimer_Elapsed;

            Icon = Application.Current.TryFindResource("Network") as PathGeometry;

            ResSizes.Add("640x480", new Size(640, 480));
            ResSizes.Add("720x480", new Size(720, 480));
            ResSizes.Add("1280x720", new Size(1280, 720));
            ResSizes.Add("1920x1080", new Size(1920, 1080));
            ResSizes.Add("3840x2160", new Size(3840, 2160));

            // SelectedDecoder falls back to the first filtered decoder. Its field default "Nvidia"
            // is replaced here, or set to null if the list is empty.
            Decoders = fileClass.GetFilteredDecoders();
            SelectedDecoder = Decoders.FirstOrDefault();

            Framerates = new[] { "Default", "60", "59.94", "50", "30", "29.97", "25" };
            PixelFormats = new Dictionary<MPLATFORMLib.eMFCC, string>
            {
                { MPLATFORMLib.eMFCC.eMFCC_Default, "Default" },
                { MPLATFORMLib.eMFCC.eMFCC_YV12, "YV12" },
                { MPLATFORMLib.eMFCC.eMFCC_UYVY, "UYVY" },
                { MPLATFORMLib.eMFCC.eMFCC_YUY2, "YUY2" },
                { MPLATFORMLib.eMFCC.eMFCC_HDYC, "HDYC" },
                { MPLATFORMLib.eMFCC.eMFCC_ARGB32, "ARGB32" }
            };
            // This replaces the field default "Auto" with "Default". InitializeVideoAsync cannot
            // parse either value as a number, so it falls back to 29.97.
            SelectedFramerate = Framerates.First();

            // This runs once more so that Parameters holds the low-delay and decoder tokens even
            // when nothing has changed yet.
            SetParameters();
        }

        /// <summary>
        /// This is the number of start attempts. InitializeVideoAsync treats values below 1 as 1.
        /// </summary>
        public int MaxRetries { get; set; } = 1;

        /// <summary>
        /// This is a most-recent-first list, capped at five entries by AddRecentAddress.
        /// </summary>
        public ObservableCollection<string> RecentAddresses { get; } = [];

        [JsonIgnore] public Dictionary<string, Size> ResSizes { get; } = [];

        public event EventHandler<bool>? HasVideoChanged;

        public event EventHandler<bool?>? IsStartedChanged;

        public bool AdvancedMode
        {
            get => advancedMode;
            set => Set(() => AdvancedMode, ref advancedMode, value);
        }

        /// <summary>
        /// Unlike ConnectCmd, this uses the IPAddress or RTSPAddress already stored, for example
        /// after settings are applied.
        /// </summary>
        [JsonIgnore]
        public RelayCommand AutoDetectConnectCmd =>
            autoDetectConnectCmd ??= new RelayCommand(async () => { await StartAsync().ConfigureAwait(false); },
                () => IsStarted == false);

        [JsonIgnore]
        public float Buffer
        {
            get => buffer;
            private set => Set(() => Buffer, ref buffer, value);
        }

        public string CameraName
        {
            get => cameraName;
            set => Set(() => CameraName, ref cameraName, value);
        }

        [JsonIgnore]
        public RelayCommand ConnectCmd =>
            connectCmd ??= new RelayCommand(async () => { await StartAsync(UserEnteredAddress).ConfigureAwait(false); },
                () => IsStarted == false);

        [JsonIgnore] public IEnumerable<string> Decoders { get; }

        [JsonIgnore]
        public RelayCommand DisconnectCmd =>
            disconnectCmd ??= new RelayCommand(async () => { await StopAsync().ConfigureAwait(false); },
                () => IsStarted == true);

        [JsonIgnore] public IEnumerable<string> Framerates { get; }

        public string FullStats
        {
            get => fullStats;
            private set => Set(() => FullStats, ref fullStats, value);
        }

        public bool HasVideo
        {
            get => hasVideo;
            private set
            {
                if (Set(() => HasVideo, ref hasVideo, value))
                {
                    HasVideoChanged?.Invoke(this, value);
                }
            }
        }

        [JsonIgnore]
        public PathGeometry Icon { get; protected set; }

        [PrimaryKey] public int Id { get; set; }

        [JsonIgnore] public string InputType => ToString();

        public string IPAddress
        {
            get => ipAddress;
            set => Set(() => IPAddress, ref ipAddress, value);
        }

        public bool IsLowLatencyMode
        {
            get => isLowLatencyMode;
            set => Set(() => IsLowLatencyMode, ref isLowLatencyMode, value);
        }

        /// <summary>
        /// Besides InitializeVideoAsync, this is also set from the file object's IsStartedChanged
        /// event. A single start can therefore raise IsStartedChanged more than once, for null,
        /// then the event's value, then the attempt's result.
        /// </summary>
        public bool? IsStarted
        {
            get => isStarted;
            set
            {
                if (Set(() => IsStarted, ref isStarted, value))
                {
                    IsStartedChanged?.Invoke(this, value);
                }
            }
        }

        public string Parameters
        {
            get => parameters;
            set => Set(() => Parameters, ref parameters, value);
        }

        public MPLATFORMLib.eMFCC PixelFormat
        {
            get => pixelFormat;
            set => Set(() => PixelFormat, ref pixelFormat, value);
        }

        [JsonIgnore] public Dictionary<MPLATFORMLib.eMFCC, string> PixelFormats { get; }

        public string Resolution
        {
            get => resolution;
            private set => Set(() => Resolution, ref resolution, value);
        }

        public string RTSPAddress
        {
            get => rtspRTSPAddress;
            set => Set(() => RTSPAddress, ref rtspRTSPAddress, value);
        }

        public string SelectedDecoder
        {
            get => selectedDecoder;
            set => Set(() => SelectedDecoder, ref selectedDecoder, value);
        }

        public string SelectedFramerate
        {
            get => selectedFramerate;
            set => Set(() => SelectedFramerate, ref selectedFramerate, value);
        }

        [JsonIgnore]
        public KeyValuePair<string, Size> SelectedResolution
        {
            get => selectedResolution;
            set => Set(() => SelectedResolution, ref selectedResolution, value);
        }

        public string Stats
        {
            get => stats;
            private set => Set(() => Stats, ref stats, value);
        }

        [JsonIgnore]
        public RelayCommand StopCmd =>
            stopCmd ??= new RelayCommand(async () => { await StopAsync().ConfigureAwait(false); },
                () => IsStarted == true);

        public string Summary
        {
            get => summary;
            private set => Set(() => Summary, ref summary, value);
        }

        public string Transport
        {
            get => transport;
            set => Set(() => Transport, ref transport, value);
        }

        public string UserEnteredAddress
        {
            get => userEnteredAddress;
            set => Set(() => UserEnteredAddress, ref userEnteredAddress, value);
        }

        /// <summary>
        /// The clone must be an EthernetInputVM, otherwise the cast throws InvalidCastException.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            return ApplySettingsAsync((EthernetInputVM)clone);
        }

        /// <summary>
        /// An address that parses as IPv4 fills IPAddress and clears RTSPAddress. Any other string
        /// that Uri.TryCreate accepts as a relative or absolute URI goes into RTSPAddress as typed,
        /// and IPAddress is cleared.
        /// </summary>
        public virtual async Task StartAsync(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                dialog.Show("Please enter a valid address.", "SoldeNia");
                return;
            }

            if (IsValidIPv4Address(address, out IPAddress ip))
            {
                IPAddress = ip.ToString(); // Omit the leading zeroes.
                RTSPAddress = string.Empty;
            }
            else if (Uri.TryCreate(address, UriKind.RelativeOrAbsolute, out Uri uri))
            {
                RTSPAddress = address;
                IPAddress = string.Empty;
            }
            else
            {
                dialog.Show("Please enter a valid address.", "SoldeNia");
                return;
            }

            // The parameterless overload does the actual connection from the two properties set
            // above.
            await StartAsync();
        }

        public async Task StartAsync()
        {
            if (string.IsNullOrEmpty(IPAddress) && string.IsNullOrEmpty(RTSPAddress))
            {
                dialog.Show("No valid address was specified.", "SoldeNia");
                return;
            }

            // A non-empty RTSPAddress takes priority over IPAddress, so a stale IPAddress is
            // ignored once a URI is set.
            if (!string.IsNullOrEmpty(RTSPAddress) && Uri.TryCreate(RTSPAddress, UriKind.RelativeOrAbsolute, out _))
            {
                // Downcase the scheme.
                if (RTSPAddress.Contains("://")) // URI-like
                {
                    string scheme = RTSPAddress.Substring(0, RTSPAddress.IndexOf("://")) + "://";
                    RTSPAddress = RTSPAddress.Replace(scheme, scheme.ToLower());
                }

                await InitializeVideoAsync();
                return;
            }

            if (!string.IsNullOrEmpty(IPAddress) && IsValidIPv4Address(IPAddress, out var address))
            {
                RTSPAddress = $"rtsp://{address}:5540/ch0";
                await InitializeVideoAsync();
                return;
            }

            dialog.Show("Please enter a valid address.", "SoldeNia");
        }

        public async Task StopAsync()
        {
            // The view model's state is cleared first, so the commands update even when the file
            // object is already stopped and StopAsync is never called.
            IsStarted = false;
            if (fileClass.IsStarted == true)
            {
                await fileClass.StopAsync();
            }
        }

        public override string ToString()
        {
            return "IP Camera";
        }

        protected bool IsValidIPv4Address(string address, out IPAddress ip)
        {
            if (!System.Net.IPAddress.TryParse(address, out ip))
            {
                return false;
            }

            string pattern = @"((25[0-5]|(2[0-4]|1\d|[1-9]|)\d)\.?\b){4}";
            var match = Regex.Match(address, pattern);
            if (match.Success)
            {
                return true;
            }

            return false;
        }

        protected void SelectResolution(string resolution)
        {
            // When no entry's WIDTHxHEIGHT text matches, for example "1024x768", FirstOrDefault
            // returns a default pair with a null key and a 0x0 size.
            SelectedResolution = ResSizes.FirstOrDefault(p => $"{p.Value.Width}x{p.Value.Height}" == resolution);
        }

        /// <summary>
        ///     Removes any user name and password from an address before it is logged.
        /// </summary>
        private static string MaskCredentials(string address)
        {
            return Regex.Replace(address ?? string.Empty, @"(?<=://)[^/@\s]*@", string.Empty);
        }

        /// <summary>
        ///     Adds the entered address to a list of recently-used addresses.
        /// </summary>
        private void AddRecentAddress(string address)
        {
            // An existing entry is moved to the front instead of being duplicated.
            if (RecentAddresses.Contains(address))
            {
                RecentAddresses.Remove(address);
            }

            RecentAddresses.Insert(0, address);

            // Inserting a sixth entry at index 0 pushes the oldest to index 5, which is then
            // dropped.
            if (RecentAddresses.Count > 5)
            {
                RecentAddresses.RemoveAt(5);
            }

            UserEnteredAddress = address;
        }

        private async Task ApplySettingsAsync(EthernetInputVM ethernetInputVM)
        {
            // Order matters. Setting Transport runs SetParameters on the old Parameters, then
            // Parameters is overwritten with the clone's text. Setting SelectedDecoder and
            // IsLowLatencyMode afterwards runs SetParameters again, which merges their tokens into
            // that copied text.
            RTSPAddress = ethernetInputVM.RTSPAddress;
            IPAddress = ethernetInputVM.IPAddress;
            Transport = ethernetInputVM.Transport;
            Parameters = ethernetInputVM.Parameters;
            CameraName = ethernetInputVM.CameraName;
            SelectedDecoder = ethernetInputVM.SelectedDecoder ?? SelectedDecoder;
            SelectedFramerate = ethernetInputVM.SelectedFramerate;
            PixelFormat = ethernetInputVM.PixelFormat;
            IsLowLatencyMode = ethernetInputVM.IsLowLatencyMode;
            // Addresses are appended to whatever list is already there. The list is not cleared
            // first.
            foreach (string address in ethernetInputVM.RecentAddresses)
            {
                RecentAddresses.Add(address);
            }

            // The start runs from the copied addresses. This is the parameterless StartAsync, so
            // UserEnteredAddress plays no part in it.
            if (ethernetInputVM.IsStarted == true)
            {
                await StartAsync();
            }

            // This runs after any start, so it shows the address the file object reported if the
            // stream started.
            UserEnteredAddress = RTSPAddress;
        }

        private void EthernetInputVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Setting Summary raises PropertyChanged again, so returning here stops endless
            // recursion.
            if (e.PropertyName == "Summary")
            {
                return; // Don't change the summary when the summary changes.
            }

            // These three settings only rewrite Parameters. That assignment raises PropertyChanged
            // for "Parameters", and that second pass rebuilds the summary.
            if (e.PropertyName is "IsLowLatencyMode" or "SelectedDecoder" or "Transport")
            {
                SetParameters();
                return;
            }

            // With no camera name, the summary starts with a line break before "Address:".
            string summ = (!string.IsNullOrEmpty(CameraName) ? "Camera Id: " + CameraName : string.Empty);
            summ += "\nAddress: " + RTSPAddress;
            summ += "\nTransport: " + Transport;
            summ += "\nFramerate: " + SelectedFramerate;
            summ += "\nDecoder: " + SelectedDecoder;
            summ += "\nParameters: " + Parameters;
            Summary = summ;
        }

        private void FileClass_IsStartedChanged(object sender, bool? e)
        {
            // This mirrors the file object's state. Its null state counts as not started below.
            IsStarted = e;
            if (IsStarted == true)
            {
                // The reported size is formatted as, for example, "1920x1080" and then matched
                // against ResSizes.
                var res = fileClass.GetResolution();
                Resolution = $"{res.Width}x{res.Height}";
                SelectResolution(Resolution);
            }

            if (IsStarted != true)
            {
                HasVideo = false;
                statsTimer.Stop();
            }
            else
            {
                // The codec name is read once per start and cached for the stats text.
                fileClass.PropsGet("file::info::video.0::codec_name", out videoCodec);

                statsTimer.Start();
                HasVideo = true;
                // RTSPAddress is overwritten with the address the file object reports, which can
                // differ from what was entered.
                RTSPAddress = fileClass.GetAddress();
            }
        }

        private async Task InitializeVideoAsync()
        {
            // Credentials are stripped from the URI before logging.
            await logger.LogAsync("Starting " + MaskCredentials(RTSPAddress));


            // RecentAddresses is an ObservableCollection that the UI may be bound to, so it is
            // changed on the dispatcher.
            dispatcher.Invoke(() => { AddRecentAddress(RTSPAddress); });

            // The codec is read before this start's StartAsync, so it reflects whatever the file
            // object already holds. It may be null.
            fileClass.PropsGet("file::info::video.0::codec", out var codec);
            if (codec != null)
            {
                if (codec.ToLower() == "hevc")
                {
                    // An HEVC stream with an H264-only decoder switches to the first decoder
                    // without "H264 only" in its name. First throws if there is no such decoder.
                    if (SelectedDecoder == "Nvidia (H264 only)" || SelectedDecoder == "QuickSync (H264 only)")
                    {
                        EventLog.WriteEntry("EthernetInputVM.StartAsync",
                            "You attempted to open an RTSP stream that is encoded with H265 but the selected decoder " +
                            SelectedDecoder + " does not support this.  Switched to " +
                            Decoders.First(d => !d.Contains("H264 only")), EventLogEntryType.Information);
                        SelectedDecoder = Decoders.First(d => !d.Contains("H264 only"));
                    }
                }
            }

            // Null marks the attempt as in progress and disables both connect and stop commands
            // until the result below is known.
            IsStarted = null;
            bool result = await Task.Run(async () =>
            {
                try
                {
                    // For example, MaxRetries = 3 allows up to three StartAsync calls, and 0 or a
                    // negative value allows one.
                    int retries = MaxRetries < 1 ? 1 : MaxRetries;

                    // This runs on the pool thread, so any property changes it makes raise
                    // PropertyChanged off the UI thread.
                    SetParameters();

                    string mediaAddress = RTSPAddress;
                    // For file URIs, encoded spaces are decoded because the address is passed
                    // through with literal spaces.
                    if (mediaAddress.StartsWith("file://")) // Required for URLs with spaces
                    {
                        mediaAddress = RTSPAddress.Replace("%20", " ");
                    }

                    string props = string.Empty;

                    if (!string.IsNullOrEmpty(Parameters))
                    {
                        props += Parameters;
                    }

                    // A non-numeric selection such as "Default" falls back to 29.97 fps.
                    if (!double.TryParse(SelectedFramerate, out double rate))
                    {
                        rate = 29.97;
                    }

                    // Explicitly call ObjectNameSet so property watchers can
                    // determine when an input is finished running.
                    fileClass.ObjectNameSet($"Channel{Id}");

                    while (retries > 0)
                    {
                        try
                        {
                            await fileClass.StartAsync(mediaAddress, props, rate, PixelFormat);
                            break;
                        }
                        catch
                        {
                            retries--;
                            if (retries == 0)
                            {
                                // The last failure is rethrown so the outer catch logs it and
                                // returns false. Earlier failures are swallowed and retried at
                                // once.
                                throw;
                            }
                        }
                    }

                    return true;
                }
                catch (Exception e)
                {
                    await logger.LogAsync("Failed " + MaskCredentials(RTSPAddress));
                    return false;
                }
            });
            // True or false replaces the null "connecting" state.
            IsStarted = result;

            await logger.LogAsync("IsStarted " + IsStarted);

            if (!result)
            {
                dialog.Show("Unable to connect to stream at address: " + (RTSPAddress ?? "Unknown") +
                            ". Please try again.", "SoldeNia");
            }
        }

        private void SetParameters()
        {
            // Parameters is a space-separated list of key=value tokens. Advanced mode reads the
            // settings from the text, and normal mode writes the settings into it.
            string newParams = Parameters;
            string lowDelayRegexPattern = @"network\.low_delay=(\w+)";
            string decoderRegexPattern = @"decoder\.\w+=(\w+)\s?";
            string rtspTransportRegexPattern = @"rtsp_transport=(\w+)";
            var lowDelayMatch = Regex.Match(newParams, lowDelayRegexPattern);
            var decoderMatch = Regex.Match(newParams, decoderRegexPattern);
            var rtspTransportMatch = Regex.Match(newParams, rtspTransportRegexPattern);

            // In advanced mode the text is the source. Any setting it assigns raises
            // PropertyChanged and re-enters this method, which only parses again while
            // AdvancedMode holds.
            if (AdvancedMode)
            {
                if (lowDelayMatch.Success)
                {
                    // Any value starting with "t" or "T" counts as true, and anything else as
                    // false.
                    IsLowLatencyMode = lowDelayMatch.Groups[1].Value.StartsWith("t",
                        StringComparison.InvariantCultureIgnoreCase);
                }

                var nvidiaDecoderMatch = Regex.Match(newParams, @"decoder\.nvidia=(\w+)");
                var quicksyncDecoderMatch = Regex.Match(newParams, @"decoder\.quicksync=(\w+)");
                if (nvidiaDecoderMatch.Success && nvidiaDecoderMatch.Groups[1].Value.StartsWith("t",
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    // Nvidia wins when both decoder flags are true. First throws if no decoder
                    // name contains the searched text.
                    SelectedDecoder = Decoders.First(d => d.Contains("Nvidia"));
                }
                else if (quicksyncDecoderMatch.Success && quicksyncDecoderMatch.Groups[1].Value
                             .StartsWith("t", StringComparison.InvariantCultureIgnoreCase))
                {
                    SelectedDecoder = Decoders.First(d => d.ToLower().Contains("quicksync"));
                }

                if (rtspTransportMatch.Success)
                {
                    // A value starting with U gives UDP and one starting with T gives TCP. Any
                    // other value resets Transport to "Default".
                    if (rtspTransportMatch.Groups[1].Value.StartsWith("U",
                            StringComparison.InvariantCultureIgnoreCase))
                    {
                        Transport = "UDP";
                    }
                    else if (rtspTransportMatch.Groups[1].Value.StartsWith("T",
                                 StringComparison.InvariantCultureIgnoreCase))
                    {
                        Transport = "TCP";
                    }
                    else
                    {
                        Transport = "Default";
                    }
                }

                Parameters = newParams.Trim();
                return;
            }


            // These are replacement tokens built from the current settings.
            string lowDelayRegex = $"network.low_delay={IsLowLatencyMode.ToString().ToLower()}";
            string decoderRegex = $"decoder.nvidia={(SelectedDecoder?.ToLower().Contains("nvidia") ?? false).ToString().ToLower()}" +
                                  $" decoder.quicksync={(SelectedDecoder?.ToLower().Contains("quicksync") ?? false).ToString().ToLower()}";
            string rtspTransportRegex = $"rtsp_transport={(Transport == "Default" ? string.Empty : Transport.ToLower())}";

            // For example, with empty Parameters, low latency on, decoder "Nvidia" and transport
            // "Default", the result is "network.low_delay=true decoder.nvidia=true
            // decoder.quicksync=false".
            if (lowDelayMatch.Success)
            {
                newParams = Regex.Replace(newParams, lowDelayRegexPattern, lowDelayRegex);
            }
            else
            {
                newParams += " " + lowDelayRegex;
            }

            // With the "Default" transport, any existing rtsp_transport token is removed.
            // Otherwise it is replaced, as in "rtsp_transport=tcp" becoming "rtsp_transport=udp",
            // or appended.
            if (Transport == "Default")
            {
                if (rtspTransportMatch.Success)
                {
                    newParams = Regex.Replace(newParams, rtspTransportRegexPattern, string.Empty).Trim();
                }
            }
            else
            {
                if (rtspTransportMatch.Success)
                {
                    newParams = Regex.Replace(newParams, rtspTransportRegexPattern, rtspTransportRegex).Trim();
                }
                else
                    newParams += " " + rtspTransportRegex;
            }

            // Every decoder.*=value token is removed, and both flags are then appended at the end,
            // so the decoder tokens always come last.
            if (decoderMatch.Success)
            {
                newParams = Regex.Replace(newParams, decoderRegexPattern, string.Empty).Trim();
            }

            newParams += " " + decoderRegex;

            Parameters = newParams.Trim();
        }

        private void StatsTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Buffer is raised from the timer thread.
            double buffer = fileClass.GetBuffer();

            Buffer = (float)buffer;
            string fullstats = $"Buffer: {Buffer:0.00}";

            fileClass.PropsGet("file::info::video.0::width", out string previewWidth);
            fileClass.PropsGet("file::info::video.0::height", out string previewHeight);
            fullstats += $"\nResolution: {previewWidth}x{previewHeight}";

            fileClass.PropsGet("stat::fps_avg", out string framerate);
            // Fps stays -1 when the rate can't be parsed, and that blocks the compression ratio
            // below.
            double fps = -1;
            if (double.TryParse(framerate, out fps))
            {
                fullstats += $"\nFPS: {fps:0.00}";
            }

            fileClass.PropsGet("file::info::kbps_avg", out string bitrate);
            double bitGBps = -1;
            if (double.TryParse(bitrate, out double kbps))
            {
                // For example, 8000 kbps is shown as "8.00 Mbps".
                fullstats += $"\nBitrate: {kbps / 1000:0.00} Mbps";
                if (fps > 0)
                {
                    // This divides kilobits per second by 8000, which gives megabytes per second.
                    // For example, 8000 kbps gives 1.
                    bitGBps = kbps / 8000;
                }
            }

            fileClass.PropsGet("stat::video", out string format);
            fullstats += $"\nFormat: {format ?? "Unknown"}";

            if (!string.IsNullOrEmpty(format))
            {
                // For example, a format text "1920(3840)x1080" gives tenthats 1920, depth 3840 and
                // height 1080. That makes megsPerFrame 3840*1080/1e6 = 4.1472, shown as 4.1, and a
                // colour depth of 3840*8/1920 = 16-bit.
                var parse = Regex.Match(format, @"(\d+)\((\d+)\)x-?(\d+)");

                if (parse.Success)
                {
                    int tenthats = int.Parse(parse.Groups[1].Value);
                    int depth = int.Parse(parse.Groups[2].Value);
                    int height = int.Parse(parse.Groups[3].Value);
                    double megsPerFrame = depth * height / 1000000d;
                    fullstats += $"\nColor Depth: {depth * 8 / tenthats}-bit";
                    fullstats += $"\nData Density: {megsPerFrame:0.0} MB/frame";
                    if (!string.IsNullOrEmpty(videoCodec))
                    {
                        fullstats += "\nCodec: " + videoCodec;
                    }

                    if (bitGBps > 0)
                    {
                        // Continuing the example, 4.1472 MB/frame at 30 fps over 1 MB/s gives
                        // "124:1".
                        fullstats += $"\nCompression Ratio: {megsPerFrame * fps / bitGBps:0}:1";
                    }
                }
                else if (!string.IsNullOrEmpty(videoCodec))
                {
                    fullstats += "\nCodec: " + videoCodec;
                }
            }

            string fullInputStats = "Detailed RTSP Input Statistics:";

            // The key and value are passed by ref into PropsGetByIndex, which fills them for each
            // index.
            string key = null;
            string val = null;
            int flags = 0;
            string videoKey = null;
            string videoVal = null;
            try
            {
                fileClass.PropsGetCount("file::info", out int infoCount);
                for (int i = 0; i < infoCount; i++)
                {
                    // This lists every top-level "file::info" property, and then the video.0
                    // properties indented. An ArgumentException ends the listing early and keeps
                    // what was gathered so far.
                    fileClass.PropsGetByIndex("file::info", i, ref key, ref val, ref flags);
                    fullInputStats += $"\n{key}: {val}";
                }

                fileClass.PropsGetCount("file::info::video.0", out int videoInfoCount);
                for (int i = 0; i < videoInfoCount; i++)
                {
                    fileClass.PropsGetByIndex("file::info::video.0", i, ref videoKey, ref videoVal, ref flags);
                    fullInputStats += $"\n  {videoKey}: {videoVal}";
                }
            }
            catch (ArgumentException)
            {
            }

            Stats = fullstats;
            FullStats = fullInputStats;
        }
    }
}
