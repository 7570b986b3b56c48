/*
 * Checks a download server for newer builds of this application and offers them to the user. The
 * version string given to the constructor is parsed once and compared with versions pulled by
 * regular expression from server responses. The DateTime overloads ask for the latest build up to
 * a Unix-time cutoff, and the parameterless ones use a cutoff a year below DateTime.MaxValue.
 * DownloadUpdateAsync, run from both commands, checks the version and then opens the download link
 * in the browser. GetLatestVersion picks the newest local installer by name, with the file date as
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using SoldeNia.Core.Models;
using SoldeNia.Core.Services;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using SymeBex.Helpers;
using SymeBex.Enums;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace DravaFen.Services
{
    public class UpdateService : ObservableObject
    {
        private const string VersionFullPattern = @"(\d+)\.(\d+)\.(\d+)(?:\.(\d+))?(?:-(\w+))?";
        private const string VersionNumberPattern = @"(\d+)\.(\d+)\.(\d+)(?:\.(\d+))?";
        private readonly string container;
        private readonly IDialogService dialog;
        private readonly DeploymentEnvironments environment;
        private readonly EmailService email;
        private readonly SoldeNiaVersion version;
        private readonly Uri restAddress = new Uri("https://downloads.vendor.example");
        private RelayCommand downloadUpdateCmd;
        private RelayCommand<DateTime> downloadUpdateEndDateCmd;
        private bool isChecking;

        public UpdateService(string container, string version,
            IDialogService dialog,
            DeploymentEnvironments environment,
            EmailService email)
        {
            this.container = container;
            // The TryParse result is ignored, so on failure the field holds whatever TryParse
            // wrote.
            SoldeNiaVersion.TryParse(version, out this.version);
            this.dialog = dialog;
            this.environment = environment;
            this.email = email;
        }

        /// <summary>
        /// Both commands are disabled while IsChecking is set, and DownloadUpdateAsync keeps it set
        /// for the whole check.
        /// </summary>
        public RelayCommand DownloadUpdateCmd => downloadUpdateCmd ?? (downloadUpdateCmd = new RelayCommand(async () => await DownloadUpdateAsync(), () => !IsChecking));

        public RelayCommand<DateTime> DownloadUpdateEndDateCmd => downloadUpdateEndDateCmd ?? (downloadUpdateEndDateCmd = new RelayCommand<DateTime>(async (d) => await DownloadUpdateAsync(d), (d) => !IsChecking));

        public bool IsChecking
        {
            get => isChecking;
            private set => Set(ref isChecking, value);
        }

        public static FileInfo GetLatestVersion(IEnumerable<FileInfo> files)
        {
            // An empty sequence leaves this null, and nothing is returned.
            var latestVersion = files.FirstOrDefault();
            if (latestVersion == null) return null;

            // The first file is also compared with itself. Because IsLaterThan returns true on
            // equal versions, a later file with the same version as the current winner replaces
            // it.
            foreach (var build in files)
            {
                if (IsLaterThan(build.Name, latestVersion.Name))
                {
                    latestVersion = build;
                }
            }

            // Handle failed regular expression match
            MatchVersionNumber(latestVersion.Name, VersionNumberPattern, out bool success);
            // When the winning name holds no dotted version, the names cannot be ranked, so the
            // newest file by creation time is returned instead.
            if (!success)
            {
                latestVersion = files.OrderByDescending(b => b.CreationTime).FirstOrDefault();
            }

            return latestVersion;
        }

        public async Task<SoldeNiaVersion> GetLatestVersionAsync(DateTime enddate)
        {
            // new DateTimeOffset uses the local UTC offset for local or unspecified dates and
            // throws when the result leaves the DateTime range. The default cutoff a year below
            // DateTime.MaxValue stays inside that range.
            long unixTime = new DateTimeOffset(enddate).ToUnixTimeSeconds();
            using var http = new HttpClient { BaseAddress = restAddress };
            try
            {

                var response = await http.GetAsync($"/api/v2/getlinktolatest/{container}/{unixTime}");

                if (!response.IsSuccessStatusCode) return null;

                // The response body is searched for the first full version string; a body without
                // one yields null.
                var match = MatchVersionNumber(await response.Content.ReadAsStringAsync(), VersionFullPattern, out _);

                if (!match.Success) return null;

                if (SoldeNiaVersion.TryParse(match.Value, out var latestVersion))
                {
                    return latestVersion;
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                // Any failure here, network errors included, returns null. When an email service
                // is present, a connectivity report is sent first.
                if (email != null)
                {
                    try
                    {
                        Ping sender = new Ping();
                        // The report is sent only if a fixed outside address answers within 5
                        // seconds, so a machine with no network sends nothing. The download host
                        // is then pinged so the report can say whether it is reachable.
                        var googlePingResult = await sender.SendPingAsync("8.8.8.8", 5000);
                        if (googlePingResult.Status == IPStatus.Success)
                        {
                            // Uri.ToString adds a trailing slash, so stripping the scheme and
                            // every slash leaves the bare host name to ping.
                            string subcdownloads = restAddress.ToString().Replace("https://", string.Empty).Replace("/", string.Empty);
                            var soldeniaPingResult = await sender.SendPingAsync(subcdownloads, 5000);
                            bool success = soldeniaPingResult.Status == IPStatus.Success;

                            var host = Dns.GetHostEntry(Dns.GetHostName());
                            // Only IPv4 addresses are listed in the report.
                            List<IPAddress> ips = new List<IPAddress>(host
                                .AddressList
                                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork));

                            string body = $"This instance of {SKUService.ApplicationTitle} is running on a system named {Environment.MachineName} with IP addresses: {string.Join(",", ips)}. \nIt was {(success ? string.Empty : "not ")}able to ping {subcdownloads}.";
                            await email.SendEmailAsync("alerts@vendor.example", SKUService.ApplicationTitle, "software@vendor.example", "Software", SKUService.ApplicationTitle + " failed to connect to blob storage", body);
                        }
                    }
                    catch
                    {
                    }
                }
                return null;
            }
        }

        public async Task<SoldeNiaVersion> GetLatestVersionAsync(SoldeNiaVersion maximumVersion)
        {
            // Builds the cutoff as Major.Minor.Revision.Build, in that order. Unlike the DateTime
            // overload, this method lets request exceptions reach the caller.
            string maxVersionString = $"{maximumVersion.Major}.{maximumVersion.Minor}.{maximumVersion.Revision}.{maximumVersion.Build}";
            using var http = new HttpClient { BaseAddress = restAddress };

            var response = await http.GetAsync("/api/v2/getlinktolatestmax/" + container + "/" + maxVersionString);

            if (!response.IsSuccessStatusCode) return null;

            var match = MatchVersionNumber(await response.Content.ReadAsStringAsync(), VersionFullPattern, out _);

            if (!match.Success) return null;

            if (SoldeNiaVersion.TryParse(match.Value, out var latestVersion))
            {
                return latestVersion;
            }
            else
            {
                return null;
            }
        }

        public async Task<SoldeNiaVersion> GetLatestVersionAsync()
        {
            return await GetLatestVersionAsync(DateTime.MaxValue - TimeSpan.FromDays(365));
        }

        public async Task<bool?> IsUpdateAvailableAsync(DateTime enddate)
        {
            try
            {
                using var http = new HttpClient { BaseAddress = restAddress };
                var latestVersion = await GetLatestVersionAsync(enddate);

                // Returns true only when the current version is below the server's; a missing
                // latest version counts as no update.
                if (latestVersion == null) return false;

                return !(version >= latestVersion);
            } catch (HttpRequestException ex)
            {
                // Null means the answer is unknown. A NoContent status reads as no update, and any
                // other status, or none, reads as unknown.
                if (ex == null || !ex.StatusCode.HasValue)
                    return null;

                switch (ex.StatusCode.Value)
                {
                    case HttpStatusCode.NoContent:
                        return false;

                    default:
                        return null;
                }
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public async Task<bool?> IsUpdateAvailableAsync()
        {
            return await IsUpdateAvailableAsync(DateTime.MaxValue - TimeSpan.FromDays(365));
        }

        /// <summary>
        /// Compares the two names as whole versions when both parse; otherwise it compares the
        /// numeric groups matched inside them.
        /// </summary>
        private static bool IsLaterThan(string installer1, string installer2)
        {
            bool success1 = SoldeNiaVersion.TryParse(installer1, out SoldeNiaVersion version1);
            bool success2 = SoldeNiaVersion.TryParse(installer2, out SoldeNiaVersion version2);

            if (!success1 || !success2)
            {
                var match1 = MatchVersionNumber(installer1, VersionNumberPattern, out _);
                var match2 = MatchVersionNumber(installer2, VersionNumberPattern, out _);
                return IsLaterThan(match1, match2);
            }

            return version1 > version2;
        }

        private static bool IsLaterThan(Match match1, Match match2)
        {
            if (!match1.Success || !match2.Success) return false;

            for (int i = 1; i <= 4; ++i)
            {
                if (!int.TryParse(match1.Groups[i].Value, out int value1))
                {
                    if (!string.IsNullOrEmpty(match2.Groups[i].Value))
                    {
                        return false;
                    }
                    continue;
                }

                if (int.TryParse(match2.Groups[i].Value, out int value2))
                {
                    if (value1 > value2)
                        return true;
                    if (value1 < value2)
                        return false;
                }
            }
            return true;

        }

        private static Match MatchVersionNumber(string filename, string pattern, out bool success)
        {
            Match match = Regex.Match(filename, pattern);
            success = match.Success;
            return match;
        }

        private async Task DownloadUpdateAsync(DateTime enddate)
        {


            // Beta installs ask for confirmation first; answering No returns before IsChecking is
            // set.
            if (environment == DeploymentEnvironments.Beta)
            {
                var result = dialog.ShowDialog("Beta versions are sometimes built with specific features for specific clients. Updating may result in a version that has a different feature set than required for your use case. Do you still want to download the update?", "Beta Software", SoldeNiaMessageBoxButtons.YesNo);

                if (result == MessageBoxResult.No) return;
            }

            IsChecking = true;
            using var http = new HttpClient { BaseAddress = restAddress };

            // Starts true, so any failure while comparing versions ends in the no-updates message
            // rather than a download.
            bool isLatest = true;

            try
            {
                var latestVersion = await GetLatestVersionAsync(enddate);

                // When the server gives no version, the check ends silently with no dialog.
                if (latestVersion == null)
                {
                    IsChecking = false;
                    return;
                }

                isLatest = version >= latestVersion;
            }
            catch
            {
            }

            if (isLatest)
            {
                dialog.Show("There are no updates available.", "Deepline", MessageBoxButton.OK);
                IsChecking = false;
                return;
            }

            try
            {
                // The response text is opened in the browser as the download link, and any error
                // here is ignored.
                var response = await http.GetAsync("/api/getlinktolatest/" + container);
                var link = await response.Content.ReadAsStringAsync();
                SystemCommandHelper.OpenUrlInBrowser(link);
            }
            catch
            { }

            IsChecking = false;
        }

        private Task DownloadUpdateAsync()
        {
            return DownloadUpdateAsync(DateTime.MaxValue - TimeSpan.FromDays(365));
        }
    }
}
