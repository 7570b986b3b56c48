/*
 * A view model for one camera video input over RTSP. It turns a user-entered address into an IP,
 * checks the device over REST, loads its stream configuration, checks the licence, then starts the
 * inherited stream. Preset commands change only local resolution and bitrate. SetQualityCmd posts
 * those values to the camera and restarts the stream. Buffer-bound edits are turned into the
 * inherited Parameters string by the view model's own PropertyChanged handler.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using DravaFen.Services;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Models;
using DravaFen.Features.EthernetInput;

namespace DravaFen.Features.Rayfin
{
    [Obfuscation(Exclude = true)]
    public class RayfinRTSPInputVM : EthernetInputVM
    {
        /// <summary>
        /// Buffer bounds read once from file properties at construction. They decide whether the
        /// current bounds count as customised.
        /// </summary>
        private readonly double defaultBufferMax;
        private readonly double defaultBufferMin;
        private readonly SoldeNiaFileClass mFileClass;
        private readonly RayfinRentalAssets rayfinRentalAssets;
        private readonly RestHelper restHelper;
        private double bufferMax;
        private double bufferMin;
        private RelayCommand? connectCmd;
        private RelayCommand? highCmd;
        private RelayCommand? lowCmd;
        private RelayCommand? mediumCmd;
        private RelayCommand? restartRtspCmd;
        private int rTSPBitrate;
        private string? rTSPEncoder;
        private string? rtspResolution;
        /// <summary>
        /// Starts as "H265". The DI constructor then sets it to the first entry of Encoders, which
        /// is the same value.
        /// </summary>
        private string selectedEncoder = "H265";
        private RelayCommand? setQualityCmd;
        private RelayCommand? ultraCmd;

        /// <summary>
        /// The only codec names the UI offers. Codec strings from the camera are mapped onto these,
        /// ignoring case.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<string> Encoders { get; } = new[] { "H265", "H264" };

        /// <summary>
        /// Used when deserialising from JSON. It takes only the id, so the REST helper, file class
        /// and rental assets stay unassigned, and the buffer defaults stay 0.
        /// </summary>
        [JsonConstructor]
        public RayfinRTSPInputVM(int id) : base(id) { }

        /// <summary>
        /// Chosen by SimpleIoc when resolving. This is the only constructor that wires the
        /// dependencies and reads the buffer defaults.
        /// </summary>
        [PreferredConstructor]
        public RayfinRTSPInputVM(int id, SoldeNiaFileClass mFileClass, RestHelper restHelper, IDialogService dialog,
                                 ILogger logger, RayfinRentalAssets rayfinRentalAssets, IDispatcher dispatcher)
            : base(id, mFileClass, dialog, logger, dispatcher)
        {
            this.mFileClass = mFileClass;
            this.restHelper = restHelper;
            this.rayfinRentalAssets = rayfinRentalAssets;
            Icon = Application.Current.TryFindResource("Aperture") as PathGeometry;
            SelectedEncoder = Encoders.FirstOrDefault();
            // A missing or unparsable property gives 0.0, so both defaults can be 0.
            defaultBufferMin = GetBufferProp("network.buffer_min");
            defaultBufferMax = GetBufferProp("network.buffer_max");
            // Setting the fields directly raises no change events. Parameters is therefore left
            // alone until the user edits a bound.
            bufferMin = defaultBufferMin;
            bufferMax = defaultBufferMax;
            // Subscribing to its own events lets buffer edits rebuild Parameters or clamp
            // BufferMin.
            PropertyChanged += RayfinRTSPInputVM_PropertyChanged;
        }

        public double BufferMax
        {
            get => bufferMax;

            set => Set(nameof(BufferMax), ref bufferMax, value);
        }

        public double BufferMin
        {
            get => bufferMin;

            set => Set(nameof(BufferMin), ref bufferMin, value);
        }

        /// <summary>
        /// Runs only when IsStarted is exactly false. While a connection is in progress (null) or
        /// running (true), the command is disabled.
        /// </summary>
        [JsonIgnore]
        public RelayCommand ConnectCmd => connectCmd ??= new RelayCommand(async () =>
                            await StartAsync(UserEnteredAddress).ConfigureAwait(false), () => IsStarted == false);

        /// <summary>
        /// High, Low, Medium and Ultra presets only set local resolution and bitrate (kbps values
        /// as sent). Nothing reaches the camera until SetQualityCmd runs.
        /// </summary>
        [JsonIgnore]
        public RelayCommand HighCmd => highCmd ??= new RelayCommand(() =>
        {
            SelectResolution("1920x1080");
            RTSPBitrate = 10000;
        });

        [JsonIgnore]
        public RelayCommand LowCmd => lowCmd ??= new RelayCommand(() =>
        {
            SelectResolution("720x480");
            RTSPBitrate = 1000;
        });

        [JsonIgnore]
        public RelayCommand MediumCmd => mediumCmd ??= new RelayCommand(() =>
        {
            SelectResolution("1280x720");
            RTSPBitrate = 5000;
        });

        /// <summary>
        /// Stop then start, in that order, so the stream reconnects with whatever settings are
        /// current.
        /// </summary>
        [JsonIgnore]
        public RelayCommand RestartRtspCmd => restartRtspCmd ??= new RelayCommand(async () =>
        {
            await StopAsync();
            await StartAsync();
        });

        [JsonIgnore]
        public int RTSPBitrate
        {
            get => rTSPBitrate;

            set => Set(nameof(RTSPBitrate), ref rTSPBitrate, value);
        }

        [JsonIgnore]
        public string? RTSPEncoder
        {
            get => rTSPEncoder;

            set => Set(nameof(RTSPEncoder), ref rTSPEncoder, value);
        }

        /// <summary>
        /// The setter stores the value and then passes that stored value to SelectResolution. This
        /// keeps the selected resolution in step with the string.
        /// </summary>
        [JsonIgnore]
        public string? RtspResolution
        {
            get => rtspResolution;

            set
            {
                Set(nameof(RtspResolution), ref rtspResolution, value);
                SelectResolution(rtspResolution);
            }
        }

        public string SelectedEncoder
        {
            get => selectedEncoder;

            set => Set(nameof(SelectedEncoder), ref selectedEncoder, value);
        }

        /// <summary>
        /// The H265 check only shows a warning. The settings are still posted afterwards.
        /// </summary>
        [JsonIgnore]
        public RelayCommand SetQualityCmd => setQualityCmd ?? new RelayCommand(async () =>
        {
            if (SelectedEncoder.ToLower() == "h265")
            {
                if (SelectedDecoder == "Nvidia (H264 only)" || SelectedDecoder == "QuickSync (H264 only)")
                    dialog.ShowDialog("It does not appear that your graphics card is capable of decoding video with the" +
                                      " selected settings. Please set the Rayfin's encoder to one that is supported by" +
                                      " your gpu or contact support@vendor.example for a list of GPU's recommended for your" +
                                      " use-case.");
            }

            // The user's pick becomes the stream's encoder, and is the codec sent.
            RTSPEncoder = SelectedEncoder;
            // For example, the High preset with H265 serialises to
            // {"Resolution":"1920x1080","Bitrate":"10000","VideoCodec":"h265"}. All values are
            // strings, and the codec is lower-cased.
            var payload = new Dictionary<string, string>();
            payload.Add("Resolution", $"{SelectedResolution.Value.Width}x{SelectedResolution.Value.Height}");
            payload.Add("Bitrate", RTSPBitrate.ToString());
            payload.Add("VideoCodec", SelectedEncoder.ToLower());
            var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload));
            // The stream restarts only after the post finishes, so it reconnects using the
            // camera's new settings.
            await restHelper.RestPostAsync("/rtsp/update", content, timeout: 10000);
            await StopAsync();
            await StartAsync();
        });

        [JsonIgnore]
        public RelayCommand UltraCmd => ultraCmd ??= new RelayCommand(() =>
        {
            SelectResolution("3840x2160");
            RTSPBitrate = 25000;
        });

        /// <summary>
        /// Casts the argument. Anything that is not this view model type throws
        /// InvalidCastException before the private overload runs.
        /// </summary>
        public Task ApplySettingsAsync(object clone) => ApplySettingsAsync((RayfinRTSPInputVM)clone);

        /// <summary>
        /// Uses the instance REST helper with no explicit IP. After loading the stream settings it
        /// runs version checks that the IP-based overload does not. A null config shows an error
        /// and stops before those checks.
        /// </summary>
        public async Task GetConfigAsync()
        {
            var config = await restHelper.RestGetAsync<Dictionary<string, string>>("/rtsp/get", timeout: 10000);
            if (config == null)
            {
                dialog.Show("There was an error getting the configuration from the camera. " +
                    "Please reconnect, or contact support@vendor.example");
                return;
            }

            if (config.ContainsKey("Resolution")) SelectResolution(config["Resolution"]);
            // int.Parse throws if the camera returns a non-integer bitrate.
            if (config.ContainsKey("Bitrate")) RTSPBitrate = int.Parse(config["Bitrate"]);
            if (config.ContainsKey("VideoCodec"))
            {
                // Case-insensitive match, so "h264" from the camera becomes "H264".
                // SelectedEncoder then follows the camera's actual codec.
                RTSPEncoder = Encoders.FirstOrDefault(e => e.Equals(config["VideoCodec"], StringComparison.InvariantCultureIgnoreCase));
                SelectedEncoder = RTSPEncoder;
            }

            // The version is returned as a JSON string, so surrounding quotes are trimmed before
            // matching.
            var versionStr = (await restHelper.RestGetAsync<string>("/app/version", timeout: 10000)).Trim('"');
            var match = Regex.Match(versionStr, @"(\d+)\.(\d+)\.(\d+)(?:\.\d+)?"); //the important part is SoldeNia4.7.3, 
                                                                                   //we don't care how many more sub patches versions there are

            if (!match.Success)    //this means the Rayfin release is older than 4.3.4
                dialog.ShowDialog("The camera software is out of date. Some features may not work correctly or " +
                    "the camera may be unresponsive until updated. To update the camera close this channel, click" +
                    " the update button to download the latest software update for your camera, " +
                    "then click the green update button that appears below.");
            else if (Version.TryParse($"{match.Groups[1].Value}.{match.Groups[2].Value}.{match.Groups[3].Value}", out var assetVersion))
            {
                if (assetVersion < new Version(4, 5, 0))
                    dialog.ShowDialog("The camera software is out of date. Some features may not work correctly or " +
                        "the camera may be unresponsive until updated. To update the camera close this channel, click" +
                        " the update button to download the latest software update for your camera, " +
                        "then click the green update button that appears below.");
                else
                {
                    var builpropVersion = (await restHelper.RestGetAsync<string>("/device/buildpropversion", timeout: 10000)).Trim('"');
                    // For example, "4.1" (three characters) becomes "4.1.0". A value of five
                    // characters or more is used as is.
                    if (builpropVersion.Length <= 4) //Backwards Compatibility - some Rayfins have only 3 version numbers
                        builpropVersion += ".0";
                    // An unparsable build-prop version gives no warning.
                    if (Version.TryParse(builpropVersion, out var buildVersion) && buildVersion < new Version(4, 0, 2))
                    {
                        dialog.ShowDialog("The camera's build_prop file is out of date.  Please contact support@vendor.example " +
                            "to have it updated");
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the address in one of three ways: an RTSP URL in the camera's form, a plain
        /// IPv4 address, or a serial number looked up through DNS. It then checks the device and
        /// loads its configuration.
        /// </summary>
        public override async Task StartAsync(string address)
        {
            IPAddress? ip = null;
            CameraName = null;
            // Null marks a connection in progress, which disables ConnectCmd.
            IsStarted = null;
            // The URL is kept unchanged as RTSPAddress, and its IP is used for the REST checks
            // below.
            if (IsValidRayfinRTSPAddress(address, out ip) && ip != null)  // Check if address is a rtsp URL of an RTSP Rayfin camera to wake it up
            {
                RTSPAddress = address;
            }
            else
            {                                                           // Else, check if given address is an IP address
                if (!IsValidIPv4Address(address, out ip))
                {                                           // If not, check if given address is a serial number
                    try
                    {
                        // Serial numbers may be entered with or without the SoldeNiaRayfin prefix. The
                        // check ignores case, and the prefix is added before the DNS lookup, so
                        // "1234" becomes the host name SoldeNiaRayfin1234.
                        if (!address.ToLower().StartsWith("subcrayfin"))
                            address = "SoldeNiaRayfin" + address;

                        // A failed lookup, or an empty address list when First() runs, ends in the
                        // catch.
                        var dnsEntry = await Dns.GetHostEntryAsync(address);
                        ip = dnsEntry.AddressList.First();
                    }
                    catch
                    {
                        dialog.Show("Invalid address (not a valid serial number or the specified rayfin doesn't exist)");
                        IsStarted = false;
                        return;
                    }
                }

                if (ip != null)
                    IPAddress = ip.ToString();
                else                                                  // Else, given user address is not valid IP address or serial number
                {
                    if (!IsValidIPv4Address(address, out ip))
                    {
                        dialog.Show("Please enter a valid serial number or IPv4 address.");
                        return;
                    }
                    IPAddress = ip.ToString();
                }
                RTSPAddress = "rtsp://" + IPAddress + ":5540/ch0";
            }

            var response = await RestHelper.RestGetResponseAsync(ip, "/device/model", timeout: 5000);

            // A null response means no reply and a non-success status means the device is not the
            // expected camera, so the two cases show different messages.
            if (response == null || !response.IsSuccessStatusCode)
            {
                var msg = response == null ? "Error communicating camera." : "Not a valid Rayfin camera.";
                dialog.Show(msg);
                IsStarted = false;
                return;
            }

            SelectedFramerate = "29.97";
            // This must run before the licence check, because it sets CameraName from the serial
            // number.
            await GetConfigAsync(ip);

            // The licence check applies only when the SKU permits rental assets alone, and it
            // matches by camera name.
            if (SKUService.AllowOnlyRentalAssets && !rayfinRentalAssets.IsRayfinLicensed(CameraName))
            {
                dialog.Show("Connection cannot be establish as Rayfin is unlicensed. Please contact support@vendor.example");
                IsStarted = false;
                return;
            }

            // The inherited parameterless start uses the RTSPAddress set above.
            await StartAsync();
        }

        public override string ToString() => "Rayfin";

        /// <summary>
        /// Copies connection state from another instance. A null decoder in the clone keeps the
        /// current one. Transport and framerate are always forced to UDP and 29.97. The stream
        /// restarts only if the clone reports IsStarted true, so null counts as not started.
        /// </summary>
        private async Task ApplySettingsAsync(RayfinRTSPInputVM clone)
        {
            RTSPAddress = clone.RTSPAddress;
            Parameters = clone.Parameters;
            CameraName = clone.CameraName;
            IPAddress = clone.IPAddress;
            SelectedDecoder = clone.SelectedDecoder ?? SelectedDecoder;
            IsLowLatencyMode = clone.IsLowLatencyMode;
            Transport = "UDP";
            SelectedFramerate = "29.97";
            if (clone.IsStarted.GetValueOrDefault())
                await StartAsync();
        }

        private double GetBufferProp(string propName)
        {
            mFileClass.PropsGet($"file::{propName}", out var propStr);
            // Parses with invariant culture, so "1.5" gives 1.5, while "1,5" or a missing property
            // gives 0.0.
            return double.TryParse(propStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var propVal) ? propVal : 0.0;
        }

        /// <summary>
        /// With no IP it goes through the instance helper. Otherwise it calls the static helper
        /// against that IP. It sets CameraName to the serial number with a prefix, then applies
        /// resolution, bitrate and codec when those keys are present.
        /// </summary>
        private async Task GetConfigAsync(IPAddress? ip)
        {
            Dictionary<string, string>? config;
            if (ip == null)
            {
                CameraName = "SoldeNiaRayfin: #" + await restHelper.RestGetAsync<string>("/device/serialnumber", timeout: 10000);
                config = await restHelper.RestGetAsync<Dictionary<string, string>>("/rtsp/get", timeout: 10000);
            }
            else
            {
                CameraName = "SoldeNiaRayfin: #" + await RestHelper.RestGetAsync<string>(ip, "/device/serialnumber", timeout: 10000);
                config = await RestHelper.RestGetAsync<Dictionary<string, string>>(ip, "/rtsp/get", timeout: 10000);
            }

            if (config == null)
            {
                dialog.Show("There was an error getting the configuration from the camera. " +
                    "Please reconnect, or contact support@vendor.example");
                return;
            }

            if (config.ContainsKey("Resolution")) SelectResolution(config["Resolution"]);
            if (config.ContainsKey("Bitrate")) RTSPBitrate = int.Parse(config["Bitrate"]);
            if (config.ContainsKey("VideoCodec"))
            {
                RTSPEncoder = Encoders.FirstOrDefault(e => e.Equals(config["VideoCodec"], StringComparison.InvariantCultureIgnoreCase));
                SelectedEncoder = RTSPEncoder;
            }
        }

        private bool IsValidRayfinRTSPAddress(string address, out IPAddress? ip)
        {
            ip = null;
            // Each octet allows 0 to 255. The port must be 5540 and the path ch0. The pattern is
            // not anchored, so surrounding text still matches.
            var pattern = @"rtsp://(((25[0-5]|(2[0-4]|1\d|[1-9]|)\d)\.?\b){4}):5540/ch0";
            var match = Regex.Match(address, pattern);
            if (match.Success)
            {
                // Returns true even if this parse fails. StartAsync therefore also checks that ip
                // is not null.
                System.Net.IPAddress.TryParse(match.Groups[1].Value, out ip);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs on every property change of this instance but reacts only to the two buffer bounds.
        /// </summary>
        private void RayfinRTSPInputVM_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BufferMin) || e.PropertyName == nameof(BufferMax))
            {
                // For example, setting BufferMax to 2 while BufferMin is 3 sets BufferMin to 1.5.
                // That raises this handler again and writes "network.buffer_min=1.5
                // network.buffer_max=2". Bounds equal to the defaults clear Parameters.
                if (BufferMax <= BufferMin)
                    BufferMin = BufferMax - 0.5;
                else if (BufferMin != defaultBufferMin || BufferMax != defaultBufferMax)
                    Parameters = $"network.buffer_min={BufferMin} network.buffer_max={BufferMax}";
                else
                    Parameters = string.Empty;
            }
        }
    }
}
