/*
 * Mirrors the camera's clock settings through its REST API and publishes each value through a
 * change event. GetStateAsync reads the time offset, time zone, NTP mode and drift threshold from
 * the device. ApplyStateAsync fills the same properties from a RayfinState snapshot instead. The
 * setter methods send a change and then read the value back, so the properties show what the
 * device reports. A one-second timer publishes an estimated camera time from the stored offset,
 * and a ten-second timer polls NTP drift while it is running.
 */
using SymeBex.Attributes;
using SymeBex.Converters;
using SymeBex.Enums;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;

namespace DravaFen.Features.Rayfin
{
    public class RayfinTimeService
    {
        private readonly RestHelper restHelper;
        /// <summary>
        /// Local time minus camera time, refreshed by GetCameraTime; it stays zero until a read
        /// succeeds.
        /// </summary>
        private TimeSpan cameraTimeOffset;
        private RayfinClockMode clockMode;
        private Timer driftTimer;
        private double ntpClockDrift;
        private double ntpClockDriftThreshold;
        private string ntpServerAddress;
        private DateTime systemDateTime;

        /// <summary>
        /// Ticks every 1000 ms to update SystemDateTime. driftTimer ticks every 10000 ms.
        /// </summary>
        private Timer timer;
        private string timeZone;

        public event EventHandler<RayfinClockMode> ClockModeChanged;

        public event EventHandler<double> NtpClockDriftChanged;
        public event EventHandler<double> NtpClockDriftThresholdChanged;
        public event EventHandler<string> NtpServerChanged;
        public event EventHandler<DateTime> SystemDateTimeChanged;

        public event EventHandler<string> TimeZoneChanged;

        public RayfinTimeService(RestHelper restHelper)
        {
            this.restHelper = restHelper;
            timer = new(1000);
            driftTimer = new(10000);
            Initialize();
        }

        /// <summary>
        /// Each property raises its event only when the value changes, so reading the same device
        /// value again fires nothing.
        /// </summary>
        [Converter(typeof(StringToRayfinClockMode))]
        public RayfinClockMode ClockMode
        {
            get => clockMode;
            set
            {
                if (clockMode == value)
                    return;

                clockMode = value;
                ClockModeChanged?.Invoke(this, clockMode);
            }
        }

        public double NtpClockDrift
        {
            get => ntpClockDrift;
            set
            {
                if (ntpClockDrift == value)
                    return;

                ntpClockDrift = value;
                NtpClockDriftChanged?.Invoke(this, ntpClockDrift);
            }
        }

        public double NtpClockDriftThreshold
        {
            get => ntpClockDriftThreshold;
            set
            {
                if (ntpClockDriftThreshold == value)
                    return;

                ntpClockDriftThreshold = value;
                NtpClockDriftThresholdChanged?.Invoke(this, ntpClockDriftThreshold);
            }
        }

        public string NtpServer
        {
            get => ntpServerAddress;
            set
            {
                if (ntpServerAddress == value)
                    return;

                ntpServerAddress = value;
                NtpServerChanged?.Invoke(this, ntpServerAddress);
            }
        }

        public DateTime SystemDateTime
        {
            get => systemDateTime;
            set
            {
                if (systemDateTime == value)
                    return;

                systemDateTime = value;
                SystemDateTimeChanged?.Invoke(this, systemDateTime);
            }
        }

        public string TimeZone
        {
            get => timeZone;
            set
            {
                if (timeZone == value)
                    return;

                timeZone = value;
                TimeZoneChanged?.Invoke(this, timeZone);
            }
        }

        public async Task GetStateAsync()
        {
            if (!restHelper.IsConnected)
                return;

            await GetCameraTime();

            TimeZone = await restHelper.RestGetAsync<string>(@"/time/timezone");

            var ntpEnabled = await restHelper.RestGetAsync<bool>(@"/time/ntp/isenabled");

            // The drift timer follows the mode: it is started for Auto and stopped for Manual.
            ClockMode = ntpEnabled ? RayfinClockMode.Auto : RayfinClockMode.Manual;
            if (ClockMode == RayfinClockMode.Auto)
                driftTimer.Start();
            else
                driftTimer.Stop();
            NtpClockDriftThreshold = await restHelper.RestGetAsync<double>(@"/time/ntp/driftthreshold");
        }

        /// <summary>
        /// Keys that are missing or fail to convert leave their defaults: a null time zone, Manual
        /// mode, and zero for drift and threshold. Values are stored locally only; nothing is sent
        /// to the device.
        /// </summary>
        public async Task ApplyStateAsync(RayfinState state)
        {
            state.TryGetValue("time.TimeZone", out string timeZone);
            state.TryGetValue("time.IsAuto", out bool ntpEnabled);
            state.TryGetValue("ntp.NtpClockDrift", out double ntpClockDrift);
            state.TryGetValue("ntp.NtpClockDriftThreshold", out double ntpClockDriftThreshold);

            TimeZone = timeZone;
            ClockMode = ntpEnabled ? RayfinClockMode.Auto : RayfinClockMode.Manual;
            NtpClockDrift = ntpClockDrift;
            NtpClockDriftThreshold = ntpClockDriftThreshold;
        }

        public async Task SetClockMode(RayfinClockMode mode)
        {
            if (mode == RayfinClockMode.Auto)
                await restHelper.RestGetAsync<bool>(@"/time/ntp/enable");
            else
                await restHelper.RestGetAsync<bool>(@"/time/ntp/disable");

            // Reads the state back rather than trusting the request, so ClockMode shows Manual if
            // the device did not enable NTP.
            var ntpEnabled = await restHelper.RestGetAsync<bool>(@"/time/ntp/isenabled");
            ClockMode = ntpEnabled ? RayfinClockMode.Auto : RayfinClockMode.Manual;

            if (ClockMode == RayfinClockMode.Auto)
            {
                driftTimer.Start();
            }
            else
            {
                driftTimer.Stop();
            }
        }

        public async Task SetDriftThreshold(double ntpClockDriftThreshold)
        {
            // Invariant formatting keeps the path the same in any culture; for example, 0.5 gives
            // /time/ntp/driftthreshold/0.5.
            await restHelper.RestGetAsync(FormattableString.Invariant($"/time/ntp/driftthreshold/{ntpClockDriftThreshold}"));

            NtpClockDriftThreshold = await restHelper.RestGetAsync<double>(@"/time/ntp/driftthreshold");
        }

        public async void SetNtpServer(string ntpServer)
        {
            // Enables NTP before setting the server. The drift timer starts if the device reports
            // NTP enabled, but it is not stopped here otherwise.
            await restHelper.RestGetAsync($"/time/ntp/enable");
            var isEnaled = await restHelper.RestGetAsync<bool>("/time/ntp/isenabled");
            ClockMode = isEnaled ? RayfinClockMode.Auto : RayfinClockMode.Manual;
            if (ClockMode == RayfinClockMode.Auto)
            {
                driftTimer.Start();
            }
            await restHelper.RestGetAsync($"/time/ntp/server/" + ntpServer);
            NtpServer = await restHelper.RestGetAsync<string>("/time/ntp/server");
        }

        public async void SetTime(long timeStampMillis)
        {
            await restHelper.RestGetAsync($"/time/datetime/{timeStampMillis}");
            // Waits a second after setting the device clock, then reads the time back to recompute
            // the offset.
            await Task.Delay(1000);
            await GetCameraTime();
        }

        public async void SetTimeZone(StringContent content)
        {
            await restHelper.RestPostAsync("/time/timezone", content);
            // Waits half a second, then reads the zone back and refreshes the offset.
            await Task.Delay(500);
            TimeZone = await restHelper.RestGetAsync<string>(@"/time/timezone");
            await GetCameraTime();
        }

        /// <summary>
        /// A failed request, a null response, or a body that DateTime cannot parse leaves the
        /// previous offset in place.
        /// </summary>
        private async Task GetCameraTime()
        {
            HttpResponseMessage? response = null;

            try
            {
                response = await restHelper.RestGetResponseAsync("/time/now", 10000);
            }
            catch (Exception)
            {
                // Ignore exception
            }

            if (response == null)
                return;

            var cameraTime = await response.Content.ReadAsStringAsync();
            if (DateTime.TryParse(cameraTime, out DateTime camDateTime))
            {
                // Example: with local time 10:00:05 and camera time 10:00:00, the offset is 5
                // seconds, and the one-second timer then shows local time minus 5 seconds.
                cameraTimeOffset = DateTime.Now - camDateTime;
            }
        }

        private async Task Initialize()
        {
            timer.Elapsed += delegate
            {
                // Estimates camera time without a request, so its accuracy depends on when
                // GetCameraTime last succeeded.
                SystemDateTime = DateTime.Now - cameraTimeOffset;
            };
            timer.Start();

            driftTimer.Elapsed += async delegate
            {
                if (!restHelper.IsConnected)
                    return;

                double drift = 0;

                await Task.Run(async () =>
                {
                    drift = await restHelper.RestGetAsync<double>("/time/ntp/drift");
                });

                // A zero reading is skipped, so NtpClockDrift keeps its last nonzero value.
                if (drift != 0)
                {
                    NtpClockDrift = drift;
                }
            };

            // ClockMode is still its default at construction, so the drift timer normally starts
            // later through GetStateAsync, SetClockMode or SetNtpServer.
            if (ClockMode == RayfinClockMode.Auto)
            {
                driftTimer.Start();
            }

            // Loads the device state once at construction; it returns at once if the helper is not
            // connected.
            GetStateAsync();
        }
    }
}
