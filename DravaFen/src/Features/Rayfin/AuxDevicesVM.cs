/*
 * Manages the device on one auxiliary input of the camera through REST. SelectDeviceCmd sets only
 * the device type, and ApplySerialSettingsCmd also sends the baud rate and serial standard. Both
 * then call GetStateAsync, which posts a partial-state request and passes the reply to
 * ApplyStateAsync. ApplyStateAsync rebuilds SelectedDevice and hands laser state to the laser view
 * model. The input number ties the REST paths to the state keys.
 */
namespace DravaFen.Features.Rayfin
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Threading.Tasks;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using DravaFen.Services;
    using SymeBex;

    public class AuxDevicesVM : ObservableObject
    {
        /// <summary>
        /// Input number used in every REST path and state key; for example, input 2 reads
        /// "auxinput.AuxDevice2".
        /// </summary>
        private readonly int input;
        private readonly LaserSettingsVM laser;
        private readonly RestHelper restHelper;
        private RelayCommand applySerialSettingsCmd;
        private RelayCommand selectDeviceCmd;
        private AuxDevice selectedDevice = new AuxDevice();

        #region Constructors

        public AuxDevicesVM(RestHelper restHelper, int input, LaserSettingsVM laser)
        {
            this.restHelper = restHelper;
            this.input = input;
            this.laser = laser;
            // Display labels that match the strings AuxDeviceToFriendlyNameConverter produces,
            // with "No Device" first.
            this.AvailableDevices = new string[] { "No Device", "SoldeNia LED", "SoldeNia Laser", "Kongsberg Pan & Tilt", "NMEA Sensor", "TTL + NMEA Sensor", "STR MultiSense + TTL" };
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised with the input number after the pan-and-tilt device has been selected.
        /// </summary>
        public event EventHandler<int> PanTiltConfigured;

        #endregion

        #region Properties

        public RelayCommand ApplySerialSettingsCmd
        {
            get
            {
                return this.applySerialSettingsCmd ?? (this.applySerialSettingsCmd = new RelayCommand(async () =>
                {
                    if (this.SelectedDevice == null)
                        return;
                    // Spaces are stripped, and a null name becomes "null". For example, input 1
                    // with Laser, 115200 and RS485 requests
                    // "auxinput/setdevice/1/Laser/115200/RS485".
                    await this.restHelper.RestGetAsync($"auxinput/setdevice/{this.input}/{this.SelectedDevice.Name?.Replace(" ", string.Empty) ?? "null"}/{this.SelectedDevice.BaudRate}/{this.SelectedDevice.SerialStandard}");
                    await this.GetStateAsync();
                }));
            }
        }

        public IEnumerable<string> AvailableDevices { get; }

        public RelayCommand SelectDeviceCmd
        {
            get
            {
                return this.selectDeviceCmd ?? (this.selectDeviceCmd = new RelayCommand(async () =>
                {
                    try
                    {
                        var res = await this.restHelper.RestGetAsync<Dictionary<string, string>>($"auxinput/device/{this.input}");
                        // Skips the set request when the device already reports the selected name;
                        // any exception is logged with the connection state and ends the command
                        // without refreshing state.
                        if (res?.ContainsKey("Name") == true && res["Name"] == this.SelectedDevice.Name)
                            return;
                        await this.restHelper.RestGetAsync($"auxinput/setdevice/{this.input}/{this.SelectedDevice?.Name?.Replace(" ", string.Empty) ?? "null"}");
                    }
                    catch (Exception e)
                    {
                        EventLog.WriteEntry("AuxDevicesVM", $"{e}\nRestHelper.IsConnected:{restHelper.IsConnected}", EventLogEntryType.Warning);
                        return;
                    }

                    // Refreshes from the device before the pan-and-tilt check, so the event
                    // follows the name the camera reports.
                    await this.GetStateAsync();

                    if (this.SelectedDevice == null)
                        return;
                    if (this.SelectedDevice.Name == "KongsbergPanTilt")
                        this.PanTiltConfigured?.Invoke(this, this.input);
                }));
            }
        }

        public AuxDevice SelectedDevice
        {
            get
            {
                return this.selectedDevice;
            }

            set
            {
                Set("SelectedDevice", ref this.selectedDevice, value);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Missing keys leave their values null; the baud rate defaults to "115200" and the
        /// standard to "RS485", while Name may stay null.
        /// </summary>
        public async Task ApplyStateAsync(RayfinState state)
        {
            state.TryGetValue($"auxinput.AuxDevice{this.input}", out string name);
            state.TryGetValue($"auxinput.BaudRate{this.input}", out string baud);
            state.TryGetValue($"auxinput.Standard{this.input}", out string standard);

            if (string.IsNullOrEmpty(name))
                this.SelectedDevice = new AuxDevice();

            this.SelectedDevice = new AuxDevice
            {
                Name = name,
                BaudRate = string.IsNullOrEmpty(baud) ? "115200" : baud,
                SerialStandard = string.IsNullOrEmpty(standard) ? "RS485" : standard
            };

            // Laser settings are applied only when this input holds the laser.
            if (name == "Laser")
                await this.laser.ApplyStateAsync(state);
        }

        public async Task GetStateAsync()
        {
            // The body is a JSON array naming the "auxinput" and "laser" sections. A non-success
            // status returns without changing SelectedDevice.
            var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(new List<string>() { "auxinput", "laser" }));
            var result = await this.restHelper.RestPostAsync("/state/partial", content);

            if (!result.IsSuccessStatusCode)
                return;

            var response = await result.Content.ReadFromJsonAsync<Dictionary<string, string>>();
            RayfinState response2 = new RayfinState(response);

            await this.ApplyStateAsync(response2);
        }

        #endregion
    }
}
