/*
 * Keeps a set of camera view models in step with one networked camera reached over HTTP. When the
 * video input reports video, it records the input's address and uses the reported version to
 * decide whether the device serves its whole state from one endpoint or must be queried field by
 * field. It then applies that state to each view model and starts a poll timer, and loss of video
 * stops the timer. Each poll pings the host, checks a REST ping reply, then fetches state the same
 * way and reapplies it. It also starts and stops per-camera data listeners on a shared UDP
 * listener, and switches LED or laser outputs off when no matching auxiliary device is selected.
 */
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Communicators;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Core.Models;
using SymeBex.Communicators.Interfaces;
using SymeBex.Extras;
using SymeBex.Helpers;
using SymeBex.ViewModels;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Text.Json.Serialization;
using System.Timers;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Features.Rayfin
{
    public class RayfinService : GalaSoft.MvvmLight.ObservableObject
    {
        /// <summary>
        /// Count of consecutive non-matching REST ping replies that stops polling. An ICMP failure
        /// returns before this counter is touched.
        /// </summary>
        private const int MaxPings = 3;
        private readonly DataIOCollectionVM dataIOCollectionVM;
        private readonly IDialogService dialogService;
        /// <summary>
        /// The interval starts at 5000 and is reset to 5000 or 20000 each time video appears,
        /// depending on hasFullState. System.Timers.Timer raises Elapsed on a thread-pool thread
        /// and keeps raising it while an earlier poll is still awaiting, so polls can overlap.
        /// </summary>
        private readonly System.Timers.Timer pollTimer = new() { Interval = 5000 };
        private readonly RayfinIPService rayfinIPService;
        private readonly RestHelper restHelper;
        private readonly SoldeNia.Core.Communicators.SubCUDPListener udpListener;
        /// <summary>
        /// Counts consecutive REST ping replies that are not "pong". Any matching reply resets it
        /// to zero.
        /// </summary>
        private int failedPings = 0;
        /// <summary>
        /// True when the device serves all state from the single full-state endpoint. It is
        /// recomputed from the reported version each time video appears, and each poll reads it to
        /// choose between one request and the field-by-field fetch.
        /// </summary>
        private bool hasFullState = true;
        private RelayCommand scriptBuilderCmd;
        private RelayCommand speedTestCmd;
        public RayfinService(SystemInfoVM systemInfoVM, RayfinRTSPInputVM rayfinInput, RayfinControlVM rayfinControlVM, RayfinIPService rayfinIPService, RayfinNetworkVM rayfinNetworkVM, WhiteBalanceVM whiteBalanceVM, AuxDevicesVM auxDevicesVM0, AuxDevicesVM auxDevicesVM1, PanAndTiltVM panAndTiltVM, LEDSettingsVM ledSettings, LaserSettingsVM laserSettings, DataIOCollectionVM dataIOCollectionVM, RayfinDefinedDataVM rayfinDefinedDataVM, FunctionalSafety functionalSafety, SubCUDPListener udpListener, IMUVM imuVM, RayfinFileVM rayfinFileVM, RayfinTimeVM rayfinTimeVM, IDialogService dialogService, RestHelper restHelper, ObservableDictionary<int, ExpansionOutputService> expansionOutputs, ExpansionVM expansionOutputVM, MultiSenseSettingsVM multiSenseSettings)
        {
            RayfinInput = rayfinInput;
            RayfinInput.HasVideoChanged += RayfinInput_HasVideoChanged;
            RayfinInput.IsStartedChanged += RayfinInput_IsStartedChanged;
            // Discards the timer's arguments; all poll work happens in PollTimerElapsed.
            pollTimer.Elapsed += (_, __) => PollTimerElapsed();

            rayfinNetworkVM.IPChanged += RayfinNetworkVM_IPChanged;

            // Both auxiliary device models share the same two handlers, so a change on either one
            // runs the same checks.
            auxDevicesVM0.PanTiltConfigured += AuxDevicesVM_PanTiltConfigured;
            auxDevicesVM0.PropertyChanged += Devices_PropertyChanged;

            auxDevicesVM1.PanTiltConfigured += AuxDevicesVM_PanTiltConfigured;
            auxDevicesVM1.PropertyChanged += Devices_PropertyChanged;

            RayfinControl = rayfinControlVM;
            SystemInfoVM = systemInfoVM;
            Network = rayfinNetworkVM;
            WhiteBalance = whiteBalanceVM;
            AuxDevicesVM0 = auxDevicesVM0;
            AuxDevicesVM1 = auxDevicesVM1;
            PanAndTilt = panAndTiltVM;
            LEDSettings = ledSettings;
            LaserSettings = laserSettings;
            IMUVM = imuVM;
            RayfinDefinedDataVM = rayfinDefinedDataVM;
            FunctionalSafety = functionalSafety;
            RayfinfileVM = rayfinFileVM;
            RayfinTimeVM = rayfinTimeVM;
            ExpansionOutputs = expansionOutputs;
            ExpansionVM = expansionOutputVM;
            this.dialogService = dialogService;
            this.restHelper = restHelper;
            this.dataIOCollectionVM = dataIOCollectionVM;
            this.udpListener = udpListener;
            this.rayfinIPService = rayfinIPService;
            MultiSenseSettings = multiSenseSettings;
        }

        [JsonIgnore]
        public AuxDevicesVM AuxDevicesVM0 { get; }

        [JsonIgnore]
        public AuxDevicesVM AuxDevicesVM1 { get; }

        [JsonIgnore]
        public ObservableDictionary<int, ExpansionOutputService> ExpansionOutputs { get; }

        [JsonIgnore]
        public ExpansionVM ExpansionVM { get; }

        /// <summary>
        /// Properties without JsonIgnore (this one, PanAndTilt, RayfinDefinedDataVM and
        /// RayfinInput) are the only ones System.Text.Json includes when this service is
        /// serialized.
        /// </summary>
        public FunctionalSafety FunctionalSafety { get; }

        [JsonIgnore]
        public IMUVM IMUVM { get; }

        [JsonIgnore]
        public LaserSettingsVM LaserSettings { get; }

        [JsonIgnore]
        public LEDSettingsVM LEDSettings { get; }

        [JsonIgnore]
        public MultiSenseSettingsVM MultiSenseSettings { get; }

        [JsonIgnore]
        public RayfinNetworkVM Network { get; }

        public PanAndTiltVM PanAndTilt { get; }

        [JsonIgnore]
        public RayfinControlVM RayfinControl { get; }

        public RayfinDefinedDataVM RayfinDefinedDataVM { get; }

        [JsonIgnore]
        public RayfinFileVM RayfinfileVM { get; }

        public RayfinRTSPInputVM RayfinInput { get; }

        [JsonIgnore]
        public RayfinTimeVM RayfinTimeVM { get; }

        /// <summary>
        /// Created on first access and then cached. The URL is built when the command runs, so it
        /// uses whatever address was last stored in rayfinIPService.
        /// </summary>
        public RelayCommand ScriptBuilderCmd => scriptBuilderCmd ??= new RelayCommand(() =>
        {
            SystemCommandHelper.OpenUrlInBrowser($"http://{rayfinIPService.IPAddress}:8080/api/scriptbuilder");
        });

        public RelayCommand SpeedTestCmd => speedTestCmd ??= new RelayCommand(() =>
        {
            SystemCommandHelper.OpenUrlInBrowser($"http://{rayfinIPService.IPAddress}:8080/api/speedtest");
        });

        [JsonIgnore]
        public SystemInfoVM SystemInfoVM { get; }
        
        [JsonIgnore]
        public WhiteBalanceVM WhiteBalance { get; }

        /// <summary>
        /// The port argument is ignored. Whenever either auxiliary model reports a configured
        /// pan-tilt unit and DisableEndstops is on, the endstop disable is sent again without
        /// awaiting it.
        /// </summary>
        private void AuxDevicesVM_PanTiltConfigured(object sender, int port)
        {
            if (PanAndTilt.DisableEndstops)
            {
                PanAndTilt.DisableEndstopsAsync();
            }
        }

        private void Devices_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // nameof yields just "SelectedDevice", so this matches the change from either
            // auxiliary model, and both selections are then rechecked together.
            if (e.PropertyName == nameof(AuxDevicesVM0.SelectedDevice))
            {
                // A null device or null name counts as no match because of the == true comparison,
                // and one matching selection on either port is enough.
                bool hasLEDs = AuxDevicesVM0.SelectedDevice?.Name?.Contains("Aquorea") == true || AuxDevicesVM1.SelectedDevice?.Name?.Contains("Aquorea") == true;
                bool hasLasers = AuxDevicesVM0.SelectedDevice?.Name?.Contains("Laser") == true || AuxDevicesVM1.SelectedDevice?.Name?.Contains("Laser") == true;

                // With no LED device selected on either port, the lamp and strobe flags are
                // cleared.
                if (!hasLEDs)
                {
                    LEDSettings.LampIsOn = false;
                    LEDSettings.IsStrobeEnabled = false;
                }

                if (!hasLasers)
                {
                    // Executes the laser toggle with false whenever neither port has a laser
                    // device selected.
                    LaserSettings.ToggleLaserCmd.Execute(false);
                }
            }
        }

        /// <summary>
        /// Used when the device is below the full-state version. Each value is read by its own
        /// sequential GET with a 10000 timeout and stored under a dotted key; non-string results go
        /// through ToString and strings are stored as returned. If any request throws, the partly
        /// filled dictionary is dropped and an empty one returned, so callers get either the full
        /// set of keys or nothing.
        /// </summary>
        private async Task<Dictionary<string, string>> GetStateV4_4Async()
        {
            try
            {
                var cfg = new Dictionary<string, string>();
                cfg.Add("exposure.ExposureValue", (await restHelper.RestGetAsync<int>($"/exposure/ev", 10000)).ToString());
                cfg.Add("iso.ISOValue", (await restHelper.RestGetAsync<int>($"/exposure/iso", 10000)).ToString());
                cfg.Add("shutter.ShutterNanoseconds", (await restHelper.RestGetAsync<long>($"/exposure/shutter", 10000)).ToString());
                cfg.Add("shutter.IsShutterLocked", (await restHelper.RestGetAsync<bool>($"/exposure/shutter/islocked", 10000)).ToString());
                cfg.Add("strobecompensation.ExposureStops", (await restHelper.RestGetAsync<int>($"/exposure/strobecompensation", 10000)).ToString());
                cfg.Add("exposure.IsAutoExposure", (await restHelper.RestGetAsync<bool>($"/exposure/isauto", 10000)).ToString());
                cfg.Add("focus.FocusValue", (await restHelper.RestGetAsync<double>($"/lens/focus", 10000)).ToString());
                cfg.Add("lens.ZoomLevel", (await restHelper.RestGetAsync<int>($"/lens/zoom", 10000)).ToString());
                cfg.Add("focus.IsAutoFocus", (await restHelper.RestGetAsync<bool>($"/lens/focus/isauto", 10000)).ToString());
                cfg.Add("script.IsScriptExecuting", (await restHelper.RestGetAsync<bool>($"/script/isexecuting", 10000)).ToString());
                cfg.Add("still.IsMonoEnabled", (await restHelper.RestGetAsync<bool>($"/still/ismonoenabled", 10000)).ToString());
                cfg.Add("still.ImageFormat", await restHelper.RestGetAsync<string>($"/still/imageformat", 10000));
                cfg.Add("still.JPEGQuality", (await restHelper.RestGetAsync<int>($"/still/jpegquality", 10000)).ToString());
                cfg.Add("lens.LensType", await restHelper.RestGetAsync<string>($"/lens/type", 10000));
                cfg.Add("focus.NearLimit", (await restHelper.RestGetAsync<double>($"/lens/focus/limit", 10000)).ToString());
                cfg.Add("whitebalance.WhiteBalanceMode", await restHelper.RestGetAsync<string>($"/whitebalance/mode", 10000));
                cfg.Add("whitebalance.RedChannel", (await restHelper.RestGetAsync<double>($"/whitebalance/redchannel", 10000)).ToString());
                cfg.Add("whitebalance.GreenChannel", (await restHelper.RestGetAsync<double>($"/whitebalance/greenchannel", 10000)).ToString());
                cfg.Add("whitebalance.BlueChannel", (await restHelper.RestGetAsync<double>($"/whitebalance/bluechannel", 10000)).ToString());
                cfg.Add("device.SerialNumber", await restHelper.RestGetAsync<string>($"/device/serialnumber", 10000));
                cfg.Add("device.RomVersion", await restHelper.RestGetAsync<string>($"/device/romversion", 10000));
                cfg.Add("app.Version", await restHelper.RestGetAsync<string>($"/app/version", 10000));
                cfg.Add("device.TeensyMode", await restHelper.RestGetAsync<string>($"/device/teensymode", 10000));
                cfg.Add("device.FirmwareVersion", await restHelper.RestGetAsync<string>($"/device/firmwareversion", 10000));
                cfg.Add("device.TimeZone", await restHelper.RestGetAsync<string>($"/time/timezone", 10000));
                cfg.Add("device.Server", await restHelper.RestGetAsync<string>($"/time/ntp/server", 10000));
                cfg.Add("device.StorageRemaining", (await restHelper.RestGetAsync<double>($"/device/storage", 10000)).ToString());
                cfg.Add("device.TotalStorage", (await restHelper.RestGetAsync<double>($"/device/totalstorage", 10000)).ToString());
                cfg.Add("device.CPUTemperature", (await restHelper.RestGetAsync<double>($"/device/cpu", 10000)).ToString());
                cfg.Add("device.AmbientTemperature", (await restHelper.RestGetAsync<double>($"/device/ambient", 10000)).ToString());
                cfg.Add("device.Humidity", (await restHelper.RestGetAsync<double>($"/device/humidity", 10000)).ToString());
                cfg.Add("device.ConnectionSpeed", (await restHelper.RestGetAsync<double>($"/network/connectionspeed", 10000)).ToString());
                cfg.Add("device.Generation", await restHelper.RestGetAsync<string>($"/device/generation", 10000));
                cfg.Add("imu.IMUZero", await restHelper.RestGetAsync<string>($"/imu/zero", 10000));
                cfg.Add("imu.IsHorizontalOrientation", (await restHelper.RestGetAsync<bool>($"/imu/ishorizontal", 10000)).ToString());
                // Both device.TimeZone and time.TimeZone come from the same endpoint, fetched
                // twice. The keys differ, so Add does not throw on a duplicate.
                cfg.Add("time.TimeZone", (await restHelper.RestGetAsync<string>($"/time/timezone", 10000)).ToString());
                cfg.Add("time.IsAuto", (await restHelper.RestGetAsync<bool>($"/time/ntp/isenabled", 10000)).ToString());
                cfg.Add("ntp.NtpClockDrift", (await restHelper.RestGetAsync<double>($"/time/ntp/driftthreshold", 10000)).ToString());
                cfg.Add("recording.DirectoryTemplate", await restHelper.RestGetAsync<string>($"/recording/directorytemplate", 10000));
                cfg.Add("recording.FilenameTemplate", await restHelper.RestGetAsync<string>($"/recording/filenametemplate", 10000));
                cfg.Add("still.DirectoryTemplate", await restHelper.RestGetAsync<string>($"/still/directorytemplate", 10000));
                cfg.Add("still.FilenameTemplate", await restHelper.RestGetAsync<string>($"/still/filenametemplate", 10000));
                cfg.Add("led.IsLEDOn", (await restHelper.RestGetAsync<bool>($"/led/lamp/ison", 10000)).ToString());
                cfg.Add("led.LampBrightness", (await restHelper.RestGetAsync<int>($"/led/lamp/brightness", 10000)).ToString());
                cfg.Add("led.IsStrobeEnabled", (await restHelper.RestGetAsync<bool>($"/led/strobe/isenabled", 10000)).ToString());
                cfg.Add("led.StrobeBrightness", (await restHelper.RestGetAsync<int>($"/led/strobe/brightness", 10000)).ToString());
                cfg.Add("laser.IsOn", (await restHelper.RestGetAsync<bool>($"/laser/ison", 10000)).ToString());
                cfg.Add("laser.IsInverted", (await restHelper.RestGetAsync<bool>($"/laser/isinverted", 10000)).ToString());
                return cfg;
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// One poll tick: an ICMP ping with a 1000 timeout, then a REST ping, then a state fetch
        /// applied to the view models.
        /// </summary>
        private async void PollTimerElapsed()
        {
            var pingSender = new Ping();
            var pingResult = await pingSender.SendPingAsync(rayfinIPService.IPAddress, 1000);

            // An unreachable host ends the tick quietly: failedPings is unchanged and the timer
            // keeps running.
            if (pingResult.Status != IPStatus.Success)
            {
                return;
            }

            var response = await restHelper.RestGetAsync<string>($"/device/ping", 10000);

            // Worked example: non-"pong" replies on three ticks in a row take failedPings to 1, 2,
            // then 3. At 3 the timer stops, and the dialog appears only if the input is still
            // started. The timer starts again only when video appears again.
            if (response != "pong")
            {
                failedPings++;
                if (failedPings >= MaxPings)
                {
                    if (RayfinInput.IsStarted == true)
                    {
                        dialogService.Show("The Rayfin is not responding. Please power cycle the camera.");
                    }
                    pollTimer.Stop();
                }
                return;
            }
            else
            {
                // Failures must be consecutive to stop polling; one good reply starts the count
                // over.
                failedPings = 0;
            }

            RayfinState state;

            if (hasFullState)
            {
                // Uses a shorter timeout than the initial load. A null result skips this tick
                // instead of applying an empty state.
                var fullState = await restHelper.RestGetAsync<Dictionary<string, string>>($"/state/full", 5000);
                if (fullState == null)
                {
                    return;
                }
                state = new RayfinState(fullState);
            }
            else
            {
                // On any request failure this yields an empty dictionary, which is still turned
                // into a state and applied.
                var cfg = await GetStateV4_4Async();
                state = new RayfinState(cfg);
            }

            // Network and ExpansionVM are only updated when video appears, not on each tick.
            // Expansion outputs are applied one after another in the dictionary's enumeration
            // order.
            await RayfinControl.ApplyStateAsync(state);
            await WhiteBalance.ApplyStateAsync(state);
            await SystemInfoVM.ApplyStateAsync(state);
            await IMUVM.ApplyStateAsync(state);
            await RayfinTimeVM.ApplyStateAsync(state);
            await RayfinfileVM.RayfinFileService.ApplyStateAsync(state);
            await AuxDevicesVM0.ApplyStateAsync(state);
            await AuxDevicesVM1.ApplyStateAsync(state);
            await LEDSettings.ApplyStateAsync(state);
            await LaserSettings.ApplyStateAsync(state);
            foreach (var expansionOutput in ExpansionOutputs)
            {
                await expansionOutput.Value.ApplyStateAsync(state);
            }
        }

        /// <summary>
        /// Loss of video stops polling. Gaining video stores the address, loads config, and returns
        /// if IsStarted is false (null continues). It then loads state once, applies it, and starts
        /// the timer.
        /// </summary>
        private async void RayfinInput_HasVideoChanged(object sender, bool e)
        {
            if (!e)
            {
                pollTimer.Stop();
                return;
            }

            // Must happen before the timer starts, because PollTimerElapsed and both browser
            // commands read this address.
            rayfinIPService.IPAddress = RayfinInput.IPAddress.ToString();

            await RayfinInput.GetConfigAsync();

            if (RayfinInput.IsStarted == false)
            {
                return;
            }

            Dictionary<string, string> cfg;

            // Stored in the field so later polls use the same fetch path as this initial load.
            hasFullState = await GetHasFullState();

            if (hasFullState)
            {
                cfg = await restHelper.RestGetAsync<Dictionary<string, string>>($"/state/full", 10000);
            }
            else
            {
                cfg = await GetStateV4_4Async();
            }
            
            RayfinState state = new RayfinState(cfg);
            await IMUVM.ApplyStateAsync(state);
            await AuxDevicesVM0.ApplyStateAsync(state);
            await AuxDevicesVM1.ApplyStateAsync(state);
            // The extra true argument is passed only on this initial load, never from the poll.
            await RayfinControl.ApplyStateAsync(state, true);
            await Network.ApplyStateAsync(state);
            await WhiteBalance.ApplyStateAsync(state, true);
            await SystemInfoVM.ApplyStateAsync(state, true);
            await LEDSettings.ApplyStateAsync(state);
            await LaserSettings.ApplyStateAsync(state);
            await RayfinTimeVM.ApplyStateAsync(state);
            await ExpansionVM.GetExpansionPortType();

            // The field-by-field path makes 48 requests per fetch and polls every 20000 instead of
            // 5000.
            pollTimer.Interval = hasFullState ? 5000 : 20000;
            pollTimer.Start();

            // ToLower makes the comparison case-insensitive, and a null state shows nothing.
            // Example: "Bootloader" gives code 0007, and any other non-normal value gives 0008.
            if (SystemInfoVM.TeensyState != null && SystemInfoVM.TeensyState.ToLower() != "normal" && RayfinInput.IsStarted == true)
            {
                string code = SystemInfoVM.TeensyState?.ToLower() == "bootloader" ? "0007" : "0008";
                dialogService.Show("Error Code:" + code + " A subsystem of the Rayfin needs to be refreshed. Please power cycle the camera. If this problem persists, please contact support@nereid.example");
            }
        }

        /// <summary>
        /// Keeps one RayfinDataListener per camera address in the shared communicator collection,
        /// all fed by the single udpListener.
        /// </summary>
        private async void RayfinInput_IsStartedChanged(object sender, bool? e)
        {
            // Matches on the input's current address; a listener with a null address never
            // matches.
            var existing = dataIOCollectionVM.Communicators.FirstOrDefault(x => x is RayfinDataListener && (x as RayfinDataListener).IPAddress?.Equals(RayfinInput.IPAddress) == true) as RayfinDataListener;

            // A start with no listener for this address adds one, first starting the shared UDP
            // listener if needed. A start when one already exists does nothing, and a null value
            // does nothing at all.
            if (e == true && existing == null)
            {
                if (!udpListener.IsStarted)
                {
                    udpListener.StartAsync();
                }

                RayfinDataListener rayfinListener = new RayfinDataListener(udpListener, RayfinInput.IPAddress);

                dataIOCollectionVM.Add(rayfinListener);
            }
            else if (e == false)
            {
                if (existing != null)
                {
                    dataIOCollectionVM.Remove(existing);
                }
                existing?.Dispose();

                // The UDP listener is shared by all camera listeners, so it is stopped only once
                // no RayfinDataListener remains.
                var any = dataIOCollectionVM.Communicators.Any(x => x is RayfinDataListener);

                if (!any)
                {
                    udpListener.Stop();
                }
            }
        }

        private void RayfinNetworkVM_IPChanged(object sender, EventArgs e)
        {
            // Any network address change disconnects the current input by running its disconnect
            // command.
            RayfinInput.DisconnectCmd.Execute(this);
        }

        /// <summary>
        /// Tries the app version first and falls back to the ROM version only if that does not
        /// parse; if neither parses, the result is false. The 4.5.0 threshold takes the parsed
        /// version's own Environment. Example: a 4.4 device gives false, which selects the
        /// field-by-field fetch and the 20000 interval.
        /// </summary>
        private async Task<bool> GetHasFullState()
        {
            var hasFullstate = false;
            
            if (SoldeNiaVersion.TryParse(await restHelper.RestGetAsync<string>($"/app/version", 10000), out var version)) 
            {
                hasFullstate = version >= new SoldeNiaVersion(4, 5, 0, version.Environment);
            }
            else if (SoldeNiaVersion.TryParse(await restHelper.RestGetAsync<string>($"/device/romversion", 10000), out var deviceVersion))
            {
                hasFullstate = deviceVersion >= new SoldeNiaVersion(4, 5, 0, deviceVersion.Environment);
            }
            
            return hasFullstate;
        }
    }
}
