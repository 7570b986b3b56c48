/*
 * Mirrors the camera's clock settings into bindable properties and sends the user's choices back
 * to RayfinTimeService. The constructor subscribes to the service's change events, so camera-side
 * updates flow in through the property setters. It then loads the time zone list from
 * TimeZones.xml. User actions flow out through commands and a few setters that call the service
 * directly. An NTP server address is probed with w32tm before it is sent, and a time zone of
 * "Auto" is resolved from the PC's own UTC offset.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SymeBex;
using SymeBex.Attributes;
using SymeBex.Converters;
using SymeBex.Enums;
using SymeBex.Extensions;
using SymeBex.Extras;
using SymeBex.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;

namespace DravaFen.Features.Rayfin
{
    public class RayfinTimeVM : ObservableObject
    {
        private const string DefaultNTPServer = "pool.ntp.org";
        private readonly RayfinTimeService rayfinTimeService;
        private readonly IDialogService dialog;
        private RayfinClockMode clockMode;
        /// <summary>
        /// The mode the user picked, kept apart from clockMode, which only reflects what the
        /// service reports.
        /// </summary>
        private RayfinClockMode clockModeToSet;
        private RelayCommand enableNTPCmd;
        private RelayCommand setTimeCmd;
        private RelayCommand setTimeZoneCmd;
        private RelayCommand driftThresholdChangedCmd;
        private DateTime systemDateTime;
        private string timeZone;
        /// <summary>
        /// Holds DefaultNTPServer until the service reports a server or the user enters one.
        /// </summary>
        private string ntpServerAddress = DefaultNTPServer;
        private double ntpClockDrift;
        private double ntpClockDriftThreshold;
        /// <summary>
        /// The selected TimeZones entry: the key is the offset label and the value is the string
        /// sent to the camera.
        /// </summary>
        private KeyValuePair<string, string> timeZoneToSet;

        /// <summary>
        /// Keys are the Offset attributes from TimeZones.xml plus "Auto", and values are the names
        /// sent to the camera; GetLocalTimeZone searches the keys.
        /// </summary>
        public ObservableDictionary<string, string> TimeZones { get; } = new();

        public RayfinTimeVM(RayfinTimeService rayfinTimeService, IDialogService dialog)
        {
            this.rayfinTimeService = rayfinTimeService;
            this.dialog = dialog;
            // Each handler assigns through a property setter, so bound views are notified. For
            // NtpServerChanged, the setter also writes the value back to
            // rayfinTimeService.NtpServer.
            rayfinTimeService.ClockModeChanged += (_, e) => ClockMode = e;
            rayfinTimeService.TimeZoneChanged += (_, e) => TimeZone = e;
            rayfinTimeService.SystemDateTimeChanged += (_, e) => SystemDateTime = e;
            rayfinTimeService.NtpServerChanged += (_, e) => NtpServer = e;
            rayfinTimeService.NtpClockDriftChanged += (_, e) => NtpClockDrift = e;
            rayfinTimeService.NtpClockDriftThresholdChanged += (_, e) => NtpClockDriftThreshold = e;
            // Clearing the cache makes TimeZoneInfo.Local re-read the system zone after a time or
            // zone change, so later "Auto" lookups use the current offset.
            Microsoft.Win32.SystemEvents.TimeChanged += (_, __) =>
            {
                TimeZoneInfo.ClearCachedData();
            };
            // At this point TimeZone is normally still null, so LoadTimeZones leaves TimeZoneToSet
            // as a default pair whose Value is null. SetTimeZone treats that null as "Auto".
            LoadTimeZones();
        }

        [Converter(typeof(StringToRayfinClockMode))]
        public RayfinClockMode ClockMode
        {
            get => clockMode;
            set => Set(ref clockMode, value);
        }

        public RayfinClockMode ClockModeToSet
        {
            get => clockModeToSet;
            set
            {
                // The service is called on every assignment, including when the value has not
                // changed.
                Set(ref clockModeToSet, value);
                rayfinTimeService.SetClockMode(value);
            }
        }

        /// <summary>
        /// Sends whatever NtpClockDriftThreshold holds when run, so the bound threshold must
        /// already be written to the property.
        /// </summary>
        public RelayCommand DriftThresholdChangedCmd => driftThresholdChangedCmd ??= new RelayCommand(() =>
        {
            rayfinTimeService.SetDriftThreshold(NtpClockDriftThreshold);
        });

        public RelayCommand EnableNTPCmd => enableNTPCmd ??= new RelayCommand(() =>
        {
            // SetNtpServer may return early if the user declines the invalid-server prompt, but
            // the time zone is still sent afterwards.
            SetNtpServer(NtpServer);
            SetTimeZoneCmd.Execute(null);
        });

        public string NtpServer
        {
            get => ntpServerAddress;
            set
            {
                Set(ref ntpServerAddress, value);
                rayfinTimeService.NtpServer = value;
            }
        }

        public double NtpClockDrift
        {
            get => ntpClockDrift;
            set => Set(ref ntpClockDrift, value);
        }

        public double NtpClockDriftThreshold
        {
            get => ntpClockDriftThreshold;
            set => Set(ref ntpClockDriftThreshold, value);
        }

        public RelayCommand SetTimeCmd => setTimeCmd ??= new RelayCommand(() =>
        {
            if (dialog.ShowDialog("The Rayfin may need to reset your connection after setting the time.  Are you sure you want to continue?",
                    "SoldeNia",
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Sends the PC's current UTC time as Unix milliseconds; for example,
                // 1970-01-01T00:00:01Z becomes 1000.
                rayfinTimeService.SetTime((long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds);
            }
        });

        public RelayCommand SetTimeZoneCmd => setTimeZoneCmd ??= new RelayCommand(() =>
        {
            // With no selection, TimeZoneToSet.Value is null, which SetTimeZone resolves as
            // "Auto".
            SetTimeZone(TimeZoneToSet.Value);
        });

        [Converter(typeof(StringToDateTime))]
        public DateTime SystemDateTime
        {
            get => systemDateTime;
            set => Set(ref systemDateTime, value);
        }

        public string TimeZone
        {
            get => timeZone;
            set => Set(ref timeZone, value);
        }

        public KeyValuePair<string, string> TimeZoneToSet
        {
            get => timeZoneToSet;
            set => Set(ref timeZoneToSet, value);
        }

        public async Task ApplyStateAsync(RayfinState state)
        {
            await rayfinTimeService.ApplyStateAsync(state);
        }

        public void SetNtpServer(string ntpServer)
        {
            // The w32tm probe runs only when the host name is well-formed. Any output line
            // containing the lowercase text "error" counts as a failed probe. The 2000 ms timeout
            // applies to the wait for exit.
            if (Uri.CheckHostName(ntpServer) == UriHostNameType.Unknown
                || RunAndReadLines(CreateNtpProbeStartInfo(ntpServer),
                    timeout: 2000).Any(l => l.Contains("error")))
            {
                if (dialog.ShowDialog("The address entered is not a valid NTP server.  Set it anyway?",
                    "SoldeNia",
                    MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    return;
                }
            }

            rayfinTimeService.SetNtpServer(ntpServer);
        }

        private static ProcessStartInfo CreateNtpProbeStartInfo(string ntpServer)
        {
            // Asks w32tm for one data-only stripchart sample from the given server. The probe's
            // result is judged solely by the lines it prints.
            var info = new ProcessStartInfo { FileName = "w32tm.exe" };
            info.ArgumentList.Add("/stripchart");
            info.ArgumentList.Add("/computer:" + ntpServer);
            info.ArgumentList.Add("/dataonly");
            info.ArgumentList.Add("/samples:1");
            return info;
        }

        private static List<string> ShellOut(string command, int? timeout = null)
        {
            // Runs the command through cmd /C with the same hidden, redirected settings as
            // RunAndReadLines.
            return RunAndReadLines(new ProcessStartInfo
            {
                FileName = "CMD.exe",
                Arguments = "/C " + command
            }, timeout);
        }

        private static List<string> RunAndReadLines(ProcessStartInfo info, int? timeout = null)
        {
            var result = new List<string>();
            // UseShellExecute must be false for standard output redirection to work.
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            var start = Process.Start(info);
            // Output is read until the stream ends, before the timeout-bounded wait begins.
            while (!start.StandardOutput.EndOfStream)
            {
                result.Add(start.StandardOutput.ReadLine());
            }

            if (timeout != null)
            {
                start.WaitForExit(timeout.Value);
            }
            else
            {
                start.WaitForExit();
            }
            return result;
        }

        /// <summary>
        /// Builds a one-key JSON object {"TimeZone": name}. If "Auto" finds no matching offset, the
        /// dictionary stays empty and "{}" is sent.
        /// </summary>
        private async void SetTimeZone(string timeZone)
        {
            var local = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(timeZone) || timeZone == "Auto")
            {
                var tz = GetLocalTimeZone();
                if (!string.IsNullOrEmpty(tz))
                    local.Update("TimeZone", tz ?? "");
            }
            else
                local.Update("TimeZone", timeZone ?? "");
            var content = new StringContent(
                JsonSerializer.Serialize(local));
            rayfinTimeService.SetTimeZone(content);
        }

        private string GetLocalTimeZone()
        {
            var offset = TimeZoneInfo.Local.BaseUtcOffset;
            // The label is built from the standard offset, ignoring daylight saving time. +5:30
            // gives "(GMT +5:30)", -3:30 gives "(GMT -3:30)" because Hours carries the sign, and
            // zero gives "(GMT 0:00)".
            var offsetString = $"(GMT {(offset > TimeSpan.Zero ? "+" : string.Empty)}{offset.Hours}:{Math.Abs(offset.Minutes):00})";
            // Takes the first key containing the label; the result is null when nothing matches.
            return TimeZones.FirstOrDefault(z => z.Key.Contains(offsetString)).Value;
        }

        private void LoadTimeZones()
        {
            // "Auto" is added first so it leads the list ahead of the XML entries.
            TimeZones.Add("Auto", "Auto");
            var xDoc = new SymeBex.Settings.SubCXDoc("TimeZones.xml", false);
            var xTimeZones = xDoc.LoadAll("SoldeNia");
            foreach (var timezone in xTimeZones)
            {
                TimeZones.Add(timezone.Attributes["Offset"], timezone.Value);
            }
            TimeZoneToSet = TimeZones.FirstOrDefault(tz => tz.Key == TimeZone);        
        }
    }
}
