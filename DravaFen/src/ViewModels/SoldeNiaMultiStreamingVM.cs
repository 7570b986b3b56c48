/*
 * Holds the settings of one streaming output and drives it from the UI. StartCmd and StopCmd call
 * StartAsync and StopAsync. StartAsync takes the first started preview input and may scale it, add
 * a watermark for test presentations and wrap it in a timecode mixer. It then configures the
 * selected streamer for either the SRT caller path or the server relay path and starts it,
 * retrying after LoginTimeout when auto reconnect is on. The fields videoSource, videoDeliverable,
 * mixer, watermarkId and stopRequested carry state from StartAsync to StopAsync and the retry
 * loop. Events from the inputs, streamers and network stats update IsReconnecting and
 * ReRequestFactor, and they stop the stream when an input stops.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using MaterialDesignThemes.Wpf;
using MPLATFORMLib;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Core.Interfaces;
using SoldeNia.Core.Models;
using SoldeNia.Standard.Enum;
using SoldeNia.Standard.Helpers;
using SoldeNia.Standard.Interfaces;
using SoldeNia.Standard.Models;
using DravaFen.Features.Channels;
using DravaFen.Features.Clients;
using DravaFen.Features.DataSync;
using DravaFen.Features.Output;
using DravaFen.Services;
using SymeBex.Converters;
using SymeBex.Interfaces;
using SymeBex.Services;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Services;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using SymeBex.Attributes;
using SoldeNia.Standard.Attributes;
using SymeBex.FenreRia.Models;
using MLCHARGENLib;

namespace DravaFen.ViewModels
{
    [Obfuscation(Exclude = true)]
    public class SoldeNiaMultiStreamingVM : ObservableObject, ISetting, SoldeNia.Standard.Interfaces.IId, IStreamConfiguration
    {
        public const string Auto = "Auto";
        private readonly ChannelNameVM channelNameVM;
        private readonly DataRelayService dataOutput;
        private readonly IDialogService dialog;
        private readonly IEnumerable<IPreviewInput> inputs;
        private readonly SymeBex.Interfaces.ILogger logger;
        private readonly PresentationSourcesService presentationService;
        private readonly VideoScalingService scaler;
        private readonly ITimeSourceService timeSource;
        private string address;
        private int audioBitrate = 64;
        private RelayCommand copyLinkCmd;
        private RelayCommand copyUrlCmd;
        private int dataEmbedFrequency;
        private double framerate;
        private bool isAudioEnabled;
        private bool isAutoReconnect = true;
        private bool isDataEmbedded;
        /// <summary>
        /// Tri-state: null while a start or stop is in progress, true while streaming, false when
        /// idle or after a failed start.
        /// </summary>
        private bool? isStreaming = false;
        private bool isReconnecting;
        private bool isRemoteOnly;
        /// <summary>
        /// In seconds. StartAsync uses it both as the streamer's login_timeout, which is converted
        /// to milliseconds, and as the delay before each reconnect attempt.
        /// </summary>
        private int loginTimeout = 15;
        private System.Drawing.Bitmap logoImage;
        private IMixer mixer;
        private string peerIP = string.Empty;
        private SoldeNia.Standard.Models.Presentation presentation;
        private int presentationId;
        private RelayCommand refreshCmd;
        private int reRequestFactor;
        private System.Drawing.Size resolution;
        private ServerId selectedServer;
        private ISoldeNiaStream selectedStreamer;
        private RelayCommand showUrlDialogCmd;
        private string srtContainerName = string.Empty;
        private RelayCommand startCmd;
        private RelayCommand stopCmd;
        private StreamClientInfo streamClientInfo;
        private string streamId = string.Empty;
        private bool streamOnStart;
        /// <summary>
        /// Cleared only by a fresh start with retries 0 and set by StopAsync. The reconnect loop
        /// checks it after each delay, so a stop requested during the wait ends the retries.
        /// </summary>
        private bool stopRequested;
        /// <summary>
        /// The media object of the started input. StopAsync leaves it open and closes only a
        /// different deliverable.
        /// </summary>
        private IMPlugins videoDeliverable;
        /// <summary>
        /// The object the streamer is given. It starts as videoSource and StartAsync may replace it
        /// with a scaled source and then with the timecode mixer output.
        /// </summary>
        private IMPlugins videoSource;
        private MLCHARGENLib.CoMLCharGenClass watermark;
        /// <summary>
        /// Id of the logo item in the character generator. An empty value means no item is
        /// currently added, and StopAsync uses that to skip watermark removal.
        /// </summary>
        private string watermarkId = string.Empty;

        /// <summary>
        /// Used when deserializing. Only Id is set, so the injected services, Streamers and Servers
        /// stay null on an instance built this way.
        /// </summary>
        [JsonConstructor]
        public SoldeNiaMultiStreamingVM(int id)
        {
            Id = id;
        }

        /// <summary>
        /// The constructor chosen by the GalaSoft SimpleIoc container; it wires the injected
        /// services and subscribes to the input, streamer and stats events.
        /// </summary>
        [PreferredConstructor]
        public SoldeNiaMultiStreamingVM(IEnumerable<IPreviewInput> inputs, IEnumerable<ISoldeNiaStream> streamers,
            IDialogService dialog, VideoScalingService scaler, IEnumerable<ServerId> servers, NetworkStatsService stats, int id, SymeBex.Interfaces.ILogger logger,
            DataRelayService dataOutput, ChannelNameVM channelNameVM, ITimeSourceService timeSource, PresentationSourcesService presentationService) : this(id)
        {
            this.inputs = inputs;
            this.dialog = dialog;
            this.scaler = scaler;
            this.Streamers = streamers;
            this.Servers = servers;
            this.logger = logger;
            this.dataOutput = dataOutput;
            this.channelNameVM = channelNameVM;
            this.timeSource = timeSource;
            this.presentationService = presentationService;

            // Every input's start state is routed here, so any input stopping also stops this
            // stream through Input_IsStartedChanged.
            foreach (IPreviewInput i in inputs)
            {
                i.IsStartedChanged += Input_IsStartedChanged;
            }

            foreach (ISoldeNiaStream s in streamers)
            {
                s.Error += Streamer_Error;
                s.Disconnected += Streamer_Disconnected;
                s.Connected += Streamer_Connected;

            }

            // The first entries are frame rate 0 and an empty Size, which StartAsync treats as
            // "keep the source value". Servers.First and Streamers.First throw when those
            // collections are empty.
            framerate = FrameRates.FirstOrDefault();
            resolution = Resolutions.FirstOrDefault();
            selectedServer = Servers.First();
            selectedStreamer = Streamers.First();
            if (id == 1)
            {
                this.isDataEmbedded = true;
            }

            watermarkId = string.Empty;
            watermark = new CoMLCharGenClass();
            // Loaded from a path relative to the working directory; the Bitmap constructor throws
            // if the file cannot be opened, which fails construction.
            logoImage = new System.Drawing.Bitmap("soldenia_imaging_1200.png");
            stats.PropertyChanged += (_, e) =>
            {
                this.Stats_PropertyChanged(stats, e);
            };
            // Lets the view model react to its own Presentation changes; see
            // SoldeNiaMultiStreamingVM_PropertyChanged.
            this.PropertyChanged += SoldeNiaMultiStreamingVM_PropertyChanged;
        }

        public event EventHandler<SoldeNia.Core.Models.ServerId> SelectedServerChanged;

        public event EventHandler<bool?> IsStreamingChanged;

        [JsonIgnore]
        public IEnumerable<int> BitRates { get; } = new int[] { 5120, 4096, 2048, 1024, 768, 512, 256, 128, 64, 32, 16 };

        public string Address { get => address; set => Set(ref address, value); }

        public int AudioBitrate
        {
            get => audioBitrate;
            set => Set(ref audioBitrate, value);
        }

        [JsonIgnore]
        public string ConnectionId { get; set; }

        [JsonIgnore]
        public RelayCommand CopyLinkCmd
        {
            get
            {
                // Created once on first access. It copies StreamId, the SRT listener URL built
                // from PeerIP, and is enabled only when PeerIP parses as an IP address.
                return copyLinkCmd ?? (copyLinkCmd = new RelayCommand(() =>
                {
                    try
                    {
                        Clipboard.SetText(StreamId);
                    }
                    catch
                    {
                        // Clipboard calls can throw when another process holds the clipboard; the
                        // user is then told to copy the text by hand.
                        dialog.Show("The clipboard failed to set. Click the textbox, press CTRL+A, CTRL+C to copy it.", "SoldeNia");
                    }
                }, () =>
                {
                    return IPAddress.TryParse(this.PeerIP, out _) == true;
                }));
            }
        }

        [JsonIgnore]
        public RelayCommand CopyUrlCmd
        {
            get
            {
                // Copies Address, which StartAsync sets to the current stream address and
                // StopAsync clears.
                return copyUrlCmd ?? (copyUrlCmd = new RelayCommand(() =>
                {
                    try
                    {
                        Clipboard.SetDataObject(Address);
                    }
                    catch (Exception)
                    {
                        // just do nothing and don't crash because really if this doesn't work, then it really doesn't matter.
                    }
                }));
            }
        }

        [JsonIgnore]
        public IEnumerable<double> FrameRates { get; } = new double[] { 0d, 30d, 29.97, 20d, 15d, 5d };

        public bool IsDataEmbedded => false;
            
        public int DataEmbedFrequency
        { 
            get => dataEmbedFrequency;
            set
            {
                // Only an existing mixer receives the new frequency; with no mixer only the stored
                // value changes.
                if (Set(ref dataEmbedFrequency, value))
                {
                    if (mixer is not null)
                    {
                        mixer.SetFrequency(value);
                    }
                    else
                    {
                        return;
                    }
                }
            }
        }

        [PropertyConverter(typeof(AutoSettingConverter))]
        public double FrameRate
        {
            get => framerate;
            set => Set(ref framerate, value);
        }

        /// <summary>
        /// Also sets the SRT listener port built in PeerIP (10000 + Id).
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }

        public bool IsAudioEnabled
        {
            get => isAudioEnabled;
            set => Set(ref isAudioEnabled, value);
        }

        public bool IsAutoReconnect { get => isAutoReconnect; set => Set(ref isAutoReconnect, value); }

        [JsonIgnore]
        public bool IsReconnecting
        {
            get => isReconnecting;
            set => Set(ref isReconnecting, value);
        }

        [JsonIgnore]
        public bool IsRemoteOnly
        {
            get => isRemoteOnly;
            set => Set(ref isRemoteOnly, value);
        }

        [JsonIgnore]
        public bool? IsStreaming
        {
            get => isStreaming;
            private set
            {
                // Set returns true only on an actual change, so IsStreamingChanged fires once per
                // transition, including to and from null.
                if (Set(ref isStreaming, value))
                {
                    this.IsStreamingChanged?.Invoke(this, value);
                }
            }
        }

        public int LoginTimeout
        {
            get => loginTimeout;
            set => Set(ref loginTimeout, value);
        }

        public string PeerIP
        {
            get => peerIP;
            set
            {
                if (Set(ref peerIP, value))
                {
                    int port = 10000 + Id;
                    this.StreamId = $"srt://{PeerIP}:{port}?mode=listener";
                    StartCmd.RaiseCanExecuteChanged();
                }
            }
        }

        [JsonIgnore]
        public SoldeNia.Standard.Models.Presentation Presentation
        {
            get => presentation;
            set
            {
                if (Set(ref presentation, value))
                {
                    // PresentationId mirrors the selection so it can be saved while Presentation
                    // itself is JsonIgnore. A null presentation stores 0.
                    this.PresentationId = value?.Id ?? 0;
                    StartCmd.RaiseCanExecuteChanged();
                }
            }
        }

        public int PresentationId
        {
            get => presentationId;
            set => Set(ref presentationId, value);
        }

        [JsonIgnore]
        public RelayCommand RefreshCmd
        {
            get
            {
                // Order matters: ReselectPresentationAsync looks up the saved PresentationId in
                // the list that RefreshPresentationsAsync has just rebuilt.
                return refreshCmd ?? (refreshCmd = new RelayCommand(async () =>
                {
                    await this.RefreshPresentationsAsync();
                    await this.ReselectPresentationAsync();
                }));
            }
        }

        /// <summary>
        /// The empty Size (0x0) equals default, which StartAsync treats as "keep the source
        /// resolution".
        /// </summary>
        [JsonIgnore]
        public virtual IEnumerable<System.Drawing.Size> Resolutions { get; } = new System.Drawing.Size[] {
            new System.Drawing.Size(),
            new System.Drawing.Size(1920, 1080),
            new System.Drawing.Size(1280, 720),
            new System.Drawing.Size(720, 480),
            new System.Drawing.Size(320, 240)
        };

        [JsonIgnore]
        public int ReRequestFactor { get => reRequestFactor; set => Set(ref reRequestFactor, value); }

        [PropertyConverter(typeof(AutoSettingConverter))]
        public System.Drawing.Size Resolution
        {
            get => resolution;
            set => Set(ref resolution, value);
        }

        public ServerId SelectedServer
        {
            get => this.selectedServer;
            set
            {
                // SelectedServerChanged fires only when the server actually changes.
                if (Set(ref selectedServer, value))
                {
                    this.SelectedServerChanged?.Invoke(this, value);
                }
            }
        }

        public ISoldeNiaStream SelectedStreamer
        {
            get => selectedStreamer;
            set
            {
                if (Set(ref selectedStreamer, value))
                {
                    StartCmd.RaiseCanExecuteChanged();
                }
            }
        }

        [JsonIgnore]
        public IEnumerable<ServerId> Servers { get; }

        public bool ShowPointToPoint { get; }

        [JsonIgnore]
        public RelayCommand ShowUrlDialogCmd
        {
            get => showUrlDialogCmd ?? (showUrlDialogCmd = new RelayCommand(() =>
                {
                    // MaterialDesign shows the dialog in the DialogHost whose identifier is
                    // "RootDialogHost", so one with that id must exist in the visual tree.
                    DialogHost.Show(new StreamUrlDialog()
                    {
                        DataContext = this
                    }, "RootDialogHost");
                }));
        }

        /// <summary>
        /// Set by StartAsync from the final deliverable format, falling back to Resolution when the
        /// format reports zero width.
        /// </summary>
        [JsonIgnore]
        public System.Drawing.Size SourceResolution { get; private set; }

        [JsonIgnore]
        public virtual RelayCommand StartCmd
        {
            get
            {
                // Starts with retries 0, which clears stopRequested. CanExecute needs a
                // Presentation and at least one started input. An SRT caller on a point-to-point
                // presentation also needs a PeerIP that parses; for example, PeerIP "abc" disables
                // it in that case.
                return startCmd ?? (startCmd = new RelayCommand(async () =>
                {
                    await this.StartAsync(0).ConfigureAwait(false);
                }, () =>
                {
                    if(Presentation != null)
                    { 
                        if (inputs.Any(i => i.IsStarted == true))
                        {
                            return (SelectedStreamer.TransmissionType != TransmissionTypes.SRTCaller || !this.Presentation.IsPointToPoint || IPAddress.TryParse(this.PeerIP, out _) == true) ;
                        }
                    }

                    return false;
                }));
            }
        }

        [JsonIgnore]
        public RelayCommand StopCmd
        {
            get
            {
                // Always enabled; StopAsync itself returns early unless IsStreaming is true.
                return stopCmd ?? (stopCmd = new RelayCommand(async () =>
                {
                    await this.StopAsync().ConfigureAwait(false);
                }));
            }
        }

        [JsonIgnore]
        public StreamClientInfo StreamClientInfo
        {
            get => streamClientInfo;
            set => Set(ref streamClientInfo, value);
        }

        [JsonIgnore]
        public IEnumerable<ISoldeNiaStream> Streamers { get; }

        [JsonIgnore]
        public string StreamId
        {
            get => streamId;
            set => Set(ref streamId, value);
        }

        public bool StreamOnStart
        {
            get => this.streamOnStart;
            set => this.Set(ref this.streamOnStart, value);
        }

        /// <summary>
        /// Copies persisted settings from another instance, such as one built by the JSON
        /// constructor. The streamer is matched by TransmissionType, and First throws if none
        /// matches. The server is matched by name, and an unmatched name keeps the current server.
        /// PresentationId is copied but Presentation is not reselected here;
        /// ReselectPresentationAsync does that. The body has no await, so it completes
        /// synchronously.
        /// </summary>
        public async Task ApplySettingsAsync(SoldeNiaMultiStreamingVM clone)
        {
            this.Resolution = clone.Resolution;
            this.FrameRate = clone.FrameRate;
            this.LoginTimeout = clone.LoginTimeout;
            this.IsAutoReconnect = clone.IsAutoReconnect;
            this.PeerIP = clone.PeerIP;
            this.PresentationId = clone.PresentationId;
            this.StreamOnStart = clone.StreamOnStart;
            if (clone.SelectedStreamer != null)
            {
                this.SelectedStreamer = this.Streamers.First(s => s.TransmissionType == clone.SelectedStreamer.TransmissionType);
                this.SelectedStreamer.BitRate = clone.SelectedStreamer.BitRate;
                this.SelectedStreamer.Encoder = clone.SelectedStreamer.Encoder;

                // SRT-only settings are copied by casting the clone's streamer to SRTStreamer as
                // well.
                if(this.SelectedStreamer is global::SymeBex.FenreRia.Models.SRTStreamer srtStreamer)
                {
                    global::SymeBex.FenreRia.Models.SRTStreamer cloneStreamer = (global::SymeBex.FenreRia.Models.SRTStreamer)clone.SelectedStreamer;

                    srtStreamer.IsInputBWEnabled = cloneStreamer.IsInputBWEnabled;
                    srtStreamer.InputBW = cloneStreamer.InputBW;
                    srtStreamer.Latency = cloneStreamer.Latency;
                    srtStreamer.IsOverheadEnabled = cloneStreamer.IsOverheadEnabled;
                    srtStreamer.Overhead = cloneStreamer.Overhead;
                    srtStreamer.LossMaxTTL = cloneStreamer.LossMaxTTL;
                }
            }
            ServerId server = this.Servers.FirstOrDefault(s => s.Name == clone.SelectedServer.Name);
            if (server != null)
            {
                this.SelectedServer = server;
            }
            this.IsAudioEnabled = clone.IsAudioEnabled;
            this.AudioBitrate = clone.AudioBitrate;
        }

        /// <summary>
        /// Overload for the settings interface; a clone of another type makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public Task ApplySettingsAsync(object clone)
        {
            return ApplySettingsAsync((SoldeNiaMultiStreamingVM)clone);
        }

        public string GetStreamKey()
        {
            // Returns the token segment of the signaling URL, or an empty string when
            // StreamClientInfo or its URL is null or empty.
            return ParseSignalingServerUrl(StreamClientInfo?.SignalingServerUrl).Token;
        }

        /// <summary>
        /// Clears and refills the observable collection with one presentation per source, so bound
        /// lists see a reset followed by adds.
        /// </summary>
        public async Task RefreshPresentationsAsync()
        {
            IEnumerable<PresentationSources> sources = await this.presentationService.GetPresentationSourcesAsync();
            this.Presentations.Clear();
            foreach (SoldeNia.Standard.Models.Presentation p in sources.Select(p => p.Presentation).ToList())
            {
                this.Presentations.Add(p);
            }
        }
        /// <summary>
        /// Picks the presentation with the saved PresentationId, or else the first one. For
        /// example, a saved id of 7 that is missing from the list selects the first presentation.
        /// An empty list leaves Presentation unchanged.
        /// </summary>
        public async Task ReselectPresentationAsync()
        {
            if (!this.Presentations.Any())
            {
                return;
            }

            int? previousId = this.PresentationId;
            SoldeNia.Standard.Models.Presentation presentation = this.Presentations.FirstOrDefault(p => p.Id == previousId);
            this.Presentation = presentation ?? this.Presentations.First();
        }

        [JsonIgnore]
        public ObservableCollection<SoldeNia.Standard.Models.Presentation> Presentations { get; } = new();

        public void SetTransmissionType(TransmissionTypes transmissionType)
        {
            // FirstOrDefault leaves SelectedStreamer null when no streamer has that transmission
            // type.
            this.SelectedStreamer = this.Streamers.FirstOrDefault(s => s.TransmissionType == transmissionType);
        }

        /// <summary>
        /// Each attempt, including a retry, rebuilds the whole pipeline and address from the
        /// current settings.
        /// </summary>
        public async Task StartAsync(int retries = 0)
        {
            string address = string.Empty;

                await logger.LogAsync($"Start attempted");
            // Only a fresh start clears the stop flag; retries keep it so that a stop requested
            // during a retry chain is still seen.
            if (retries == 0)
            {
                this.stopRequested = false;
            }

            this.IsStreaming = null;
            if (Presentation == null)
            {
                dialog.ShowDialog($"Unknown presentation.", "SoldeNia");
                this.IsStreaming = false;
                return;
            }

            // Only the first started input is used; any other started inputs are ignored.
            IPreviewInput input = this.inputs.FirstOrDefault(i => i.IsStarted == true);
            if (input == null)
            {
                await logger.LogAsync("Cannot start streaming an input that's not started.");
                this.IsStreaming = false;
                return;
            }

            videoSource = input.GetMObject() as IMPlugins;
            this.videoDeliverable = this.videoSource;

            M_VID_PROPS props;
            // Scaling happens for test presentations when local media capture is shown, or when a
            // fixed resolution or frame rate is set. Example: Resolution 1280x720 with FrameRate 0
            // on a 1920x1080 source at 29.97 gives size 1280x720 at rate 29.97.
            if ((SKUService.ShowLocalMediaCapture && Presentation.IsTest)
                || this.Resolution != default
                || this.FrameRate != 0d)
            {
                (this.videoSource as IMFormat).FormatVideoGet(eMFormatType.eMFormatType_MEDIA, out props, out _, out _);
                System.Drawing.Size size = this.Resolution == default ? new System.Drawing.Size(props.nWidth, props.nHeight) : this.Resolution;
                double framerate = this.FrameRate == 0d ? props.dblRate : this.FrameRate;
                this.videoDeliverable = scaler.GetScaledSource(this.videoSource as IMObject, size, framerate);
            }

            // With local media capture shown, the scaling branch above has run, so the logo goes
            // on the scaled output; otherwise it goes on the raw source and passes through any
            // scaling.
            if (Presentation.IsTest)
            {
                if (SKUService.ShowLocalMediaCapture)
                {
                    EmbedWatermark(videoDeliverable);
                }
                else
                {
                    EmbedWatermark(videoSource);
                }
            }

            (this.videoDeliverable as IMFormat).FormatVideoGet(eMFormatType.eMFormatType_MEDIA, out props, out _, out _);
            // A zero width means the format did not report a size, so the configured Resolution is
            // used instead; that value may itself be empty.
            if (props.nWidth == 0)
            {
                this.SourceResolution = Resolution;
            }
            else
            {
                this.SourceResolution = new System.Drawing.Size(props.nWidth, props.nHeight);
            }


            // Any mixer from an earlier attempt is closed before the pipeline is rebuilt.
            this.mixer?.Close();
            if (SKUService.IsTimecodeEnabled)
            {
                // The timecode mixer wraps the current deliverable, and on the next line its Mixer
                // output becomes what the streamer receives.
                this.mixer = new TimecodeMixer(this.videoDeliverable as IMFormat, timeSource);
            }

            this.videoDeliverable = this.mixer?.Mixer ?? this.videoDeliverable;

            (string token, string passcode, _) = ParseSignalingServerUrl(this.StreamClientInfo?.SignalingServerUrl);
            passcode = token;

            // The flag is passed as the bool's text, "True" or "False".
            this.SelectedStreamer.PropsSet("soldenia:audio", $"{this.IsAudioEnabled}");


            if (this.SelectedStreamer.TransmissionType == TransmissionTypes.SRTCaller)
            {
                address = $"srt://{this.SelectedServer.Address}:1935?streamid=input/live/{token}";
                this.Address = address;
                if (this.Presentation.IsPointToPoint)
                {
                    address = this.StreamId.Replace("listener", "caller");
                }

                this.Address = address;
                this.SelectedStreamer.PropsSet("soldenia:address", address);

                try
                {
                    await this.SelectedStreamer.StartAsync(videoDeliverable);
                    this.IsReconnecting = false;
                    this.IsStreaming = true;
                }
                catch
                {
                    this.IsStreaming = false;
                }

                return;
            }
            else
            {
                global::SymeBex.FenreRia.Interfaces.ISoldeNiaStream a = this.SelectedStreamer;
                // The timeout is sent in milliseconds, so 15 seconds becomes "15000".
                a.PropsSet("login_timeout", TimeSpan.FromSeconds(this.LoginTimeout).TotalMilliseconds.ToString());
                this.SelectedStreamer.PropsSet("video_bitrate_min", "64K");
                this.SelectedStreamer.PropsSet("constant_quality.min_fps", "1");

                // Point-to-point clears the multicast settings and allows every ICE transport.
                // Otherwise the stream goes through the selected server's websocket multicast on
                // port 8188 and TURN on port 3478, with ICE limited to relay.
                if (this.Presentation.IsPointToPoint)
                {
                    this.SelectedStreamer.PropsSet("multicast_type", string.Empty);
                    this.SelectedStreamer.PropsSet("multicast_server", string.Empty);
                    this.SelectedStreamer.PropsSet("ice_transports", "all");
                }
                else
                {
                    this.SelectedStreamer.PropsSet("multicast_type", "janus");
                    this.SelectedStreamer.PropsSet("multicast_server", $"ws://{this.SelectedServer.Address}:8188");
                    this.SelectedStreamer.PropsSet("turn_server", $"turn:{this.SelectedServer.Address}:3478");
                    this.SelectedStreamer.PropsSet("ice_transports", "relay");
                    this.SelectedStreamer.PropsSet("turn_user", "streamrelay");
                    this.SelectedStreamer.PropsSet("turn_password", "<TURN_PASSWORD>");
                }
            }


            // One-time presentations replace the signaling values with a random 8-character
            // passcode and token, and new ones are generated on each retry.
            if (this.Presentation.IsOneTime)
            {
                passcode = StringHelpers.RandomString(8, false);
                token = StringHelpers.RandomString(8, false);
            }

            if( this.Presentation.UseIdInAddress)
            {
                // The id is zero-padded to eight digits and prefixed, so Id 42 with passcode "abc"
                // gives "00000042abc".
                passcode = this.Presentation.Id.ToString("00000000") + passcode;
            }

            address = $"https://{this.SelectedServer.Address}:443/{passcode}/{token}";
            this.Address = address;

            // The local function captures address. Only AVPubSubPushPull streamers are handed it
            // as a property here. A failure is always logged and written to the Windows event log,
            // but the dialog appears only when auto reconnect is off.
            async Task<bool> TryConnectAsync()
            {
                try
                {
                    if (this.SelectedStreamer.TransmissionType ==
                        TransmissionTypes.AVPubSubPushPull)
                    {
                        this.SelectedStreamer.PropsSet("soldenia:address", address);
                    }

                    await this.SelectedStreamer.StartAsync(videoDeliverable);
                    EventLog.WriteEntry($"{SKUService.ApplicationTitle}:SoldeNiaMultiStreamingVM", $"Stream started successfully to {address}", EventLogEntryType.SuccessAudit);
                    return true;
                }
                catch (Exception ex)
                {
                    string message = $"The Stream failed to start to address:{address}\n";
                    if (!this.IsAutoReconnect)
                    {
                        dialog.Show($"{message}Please try again or contact support@streaming.example\n{ex.Message}", "Streaming Failed");
                    }

                    message += ex.Message + "\n";
                    message += ex.StackTrace + "\n";
                    await logger.LogAsync(message);
                    EventLog.WriteEntry($"{SKUService.ApplicationTitle}:SoldeNiaMultiStreamingVM", message, EventLogEntryType.Error);
                    return false;
                }
            }

            // The connection runs on the thread pool, and with ConfigureAwait(false) the property
            // changes that follow may be raised off the UI thread.
            bool result = await Task.Run(() => TryConnectAsync()).ConfigureAwait(false);
            this.IsStreaming = result;

            if (this.IsStreaming == false)
            {
                await logger.LogAsync("Start Failed");
            }
            else
            {
                await logger.LogAsync("Start Succeeded");
            }

            if (!result && this.IsAutoReconnect)
            {
                await logger.LogAsync("Attempting reconnected");
                EventLog.WriteEntry($"{SKUService.ApplicationTitle}:SoldeNiaMultiStreamingVM", $"Attempting reconnect to {address}\nRetry Count: {retries + 1}", EventLogEntryType.Warning);

                // Retries by recursion after waiting the login timeout, with no retry limit. Each
                // failure awaits the next attempt, so the call chain grows for as long as the
                // connection keeps failing. A stop requested meanwhile ends the retries.
                await Task.Delay(TimeSpan.FromSeconds(this.LoginTimeout)).ConfigureAwait(false);
                if (this.stopRequested)
                {
                    return;
                }

                // The retry count is used only in the event log message.
                await this.StartAsync(retries + 1);
            }
        }

        public async Task StopAsync()
        {
            await logger.LogAsync("stop was called");
            // The flag is set before the streaming check, so a stop issued while a reconnect is
            // waiting still ends the retry loop even though IsStreaming is false.
            this.stopRequested = true;
            if (this.IsStreaming != true)
            {
                await logger.LogAsync("...and you weren't streaming");
                return;
            }
            this.IsStreaming = null;

            // The logo may have been attached to either the deliverable or the source, so it is
            // removed from both.
            if (!string.IsNullOrEmpty(watermarkId))
            {
                watermark.RemoveItem(watermarkId, 0);
                watermarkId = string.Empty;
                this.videoDeliverable.PluginsRemove(watermark);
                this.videoSource.PluginsRemove(watermark);
            }

            await Task.Run(async () =>
            {
                await logger.LogAsync("stopping the streamer");
                await this.SelectedStreamer.StopAsync().ConfigureAwait(false);
                // Only a scaled or mixed object that differs from the input's own object is
                // closed; the source stays open.
                if(!this.videoSource.Equals(this.videoDeliverable))
                {
                    (this.videoDeliverable as IMObject).ObjectClose();
                    this.videoDeliverable = null;
                }
                this.Address = string.Empty;
                this.IsReconnecting = false;
                this.IsStreaming = false;
            });
        }

        private static (string Token, string Passcode, string ServerAddress) ParseSignalingServerUrl(string signalingAddress)
        {
            if (string.IsNullOrEmpty(signalingAddress))
            {
                return new(string.Empty, string.Empty, string.Empty);
            }

            string[] s = signalingAddress.Split('/');
            string token = s[4];
            string passcode = s[3];
            string serverUrl = $"{s[0]}//{s[2]}";
            return (token, passcode, serverUrl);
        }

        /// <summary>
        /// The logo width is 75% of the video width, and its height keeps the logo's aspect ratio.
        /// For example, a 1920-wide video and a 400x200 logo give 1440x720. The logo is anchored
        /// top left with alpha 128. Exceptions are swallowed, and if adding the item fails,
        /// watermarkId stays empty and StopAsync skips removal.
        /// </summary>
        private void EmbedWatermark(IMPlugins video)
        {
            try
            {
                (video as IMFormat).FormatVideoGet(eMFormatType.eMFormatType_MEDIA, out M_VID_PROPS props, out _, out _);
                double sizeRatio = 0.75d;
                double w = props.nWidth * sizeRatio;
                double h = logoImage.Height * w / logoImage.Width;
                this.watermark.AddImageByHandle(logoImage.GetHbitmap().ToInt32(), 0d, 0d, 0, 0, ref this.watermarkId);
                this.watermark.SetItemSize(this.watermarkId, w, h, 0, 0);
                this.watermark.SetItemAnchorPos(this.watermarkId, MLCHARGENLib.eCG_Align.eCG_Align_TopLeft, MLCHARGENLib.eCG_Align.eCG_Align_TopLeft);
                this.watermark.SetItemAlpha(this.watermarkId, 128, 0);
                this.watermark.ShowItem(this.watermarkId, 1, 0);
                video.PluginsAdd(watermark, 0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the address back from the streamer's properties, returning an empty string when
        /// there is no streamer or no value.
        /// </summary>
        private string GetAddress()
        {
            string address = string.Empty;
            this.SelectedStreamer?.PropsGet("soldenia:address", out address);
            return address ?? string.Empty;
        }

        /// <summary>
        /// A stopped input stops the stream. StreamClientInfo is re-announced on every change so
        /// that bindings re-read it.
        /// </summary>
        private async void Input_IsStartedChanged(object sender, bool? isStarted)
        {
            if (isStarted == true)
            {
                await logger.LogAsync($"Input {Id} started");
                EventLog.WriteEntry($"{SKUService.ApplicationTitle}:SoldeNiaMultiStreamingVM", $"Input {Id} started", EventLogEntryType.Information);
            }

            if (isStarted == false)
            {
                await logger.LogAsync($"Input {Id} stopped");
                EventLog.WriteEntry($"{SKUService.ApplicationTitle}:SoldeNiaMultiStreamingVM", $"Input {Id} stopped", EventLogEntryType.Information);
                await this.StopAsync();
            }

            if (isStarted == null)
            {
                await logger.LogAsync($"Input {Id} starting/stopping");
                EventLog.WriteEntry($"{SKUService.ApplicationTitle}:SoldeNiaMultiStreamingVM", $"Input {Id} starting/stopping", EventLogEntryType.Information);
            }

            this.RaisePropertyChanged(nameof(this.StreamClientInfo));
        }

        /// <summary>
        /// ReRequestFactor is the floor of the streamer latency divided by three times the measured
        /// latency; for example, 120 and 20 give 120 / 60 = 2.
        /// </summary>
        private void Stats_PropertyChanged(NetworkStatsService stats, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(stats.Latency))
            {
                // default is 3 times latency
                this.ReRequestFactor = (int)Math.Floor((double)(SelectedStreamer.Latency / (stats.Latency * 3)));
            }
        }

        /// <summary>
        /// Clears the reconnecting flag that Streamer_Disconnected set.
        /// </summary>
        private async void Streamer_Connected(object sender, System.EventArgs e)
        {
            await logger.LogAsync("Streamer connected");
            this.IsReconnecting = false;
        }

        private async void Streamer_Disconnected(object sender, System.EventArgs e)
        {
            // Only the flag is set here; the reconnection itself is not started by this handler.
            if (IsAutoReconnect)
            {
                await logger.LogAsync("Streamer disconnected. Attempting reconnection.");
                this.IsReconnecting = true;
            }
            else
            {
                await logger.LogAsync("Streamer disconnected. Auto reconnect is off");
            }
        }

        /// <summary>
        /// Every streamer error is logged and also shown to the user as a dialog.
        /// </summary>
        private async void Streamer_Error(object sender, string e)
        {
            await logger.LogAsync("There's been a steamer error: " + e);
            dialog.Show(e, "SoldeNia");
        }

        private void SoldeNiaMultiStreamingVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Presentation == null)
            {
                return;
            }
            // The inner if is the body of this one, so a one-time presentation forces the
            // AVPubSubPushPull streamer only when Presentation itself changes; First throws if no
            // streamer has that type.
            if(e.PropertyName == nameof(Presentation))
                if(Presentation.IsOneTime)
            {
                this.SelectedStreamer = this.Streamers.First(s => s.TransmissionType == TransmissionTypes.AVPubSubPushPull);
            }
        }
    }
}
