using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Core.Models;
using DravaFen.Helpers;
using DravaFen.Services;
using SymeBex.Enums;
using SymeBex.Interfaces;
using ST = System.Threading;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Tracks the local Rayfin Rom, checks the update service for a newer build no higher than the
    /// one matched to this application version, and downloads it to a fixed file.
    /// </summary>
    public class RayfinRomService : ObservableObject
    {
        /// <summary>
        /// Version used when no Rayfin Rom version is known.
        /// </summary>
        private readonly SoldeNiaVersion defaultVersion = new SoldeNiaVersion(0,0,0, DeploymentEnvironments.Unknown, 0);

        /// <summary>
        /// RayfinRomService constructor
        /// </summary>
        /// <param name="dispatcher">Dispatcher which can be used by the underlying update service for asynchronous monitoring.</param>
        /// <param name="myVersion">Version of the running application.</param>
        /// <param name="dialog">Dialog service used to inform the user.</param>
        public RayfinRomService(IDispatcher dispatcher, SoldeNiaVersion myVersion, IDialogService dialog)
        {
            this.dispatcher = dispatcher;
            this.myVersion = myVersion;
            this.dialog = dialog;
            // envService is set by a field initializer, which runs before this body, so it can be
            // used here to choose the environment-specific container.
            var env = DravaFen.Helpers.EnvironmentHelpers.ContainerSuffix(envService.DeploymentEnvironment);
            container = $"rayfinrom{env}";
            // map application versions to the max version of the Rayfin Rom built to support it
            MatchedRayfinVersion.Add(("DVR+O", new SoldeNiaVersion(7, 7, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 1, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("DVR+O", new SoldeNiaVersion(7, 8, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 2, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("Blackbox", new SoldeNiaVersion(1, 2, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 2, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("Stream", new SoldeNiaVersion(4, 2, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 2, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("StreamDrametix", new SoldeNiaVersion(4, 6, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 2, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("DVR+O", new SoldeNiaVersion(7, 9, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 3, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("StreamDrametix", new SoldeNiaVersion(4, 7, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 3, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("DVR+O", new SoldeNiaVersion(7, 10, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 4, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("RayfinControl", new SoldeNiaVersion(4, 0, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 4, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("DVR+O", new SoldeNiaVersion(7, 11, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 5, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("Stream", new SoldeNiaVersion(4, 3, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 5, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("Blackbox", new SoldeNiaVersion(1, 3, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 5, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("RayfinControl", new SoldeNiaVersion(4, 1, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 5, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("DVR+O", new SoldeNiaVersion(7, 12, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 6, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("StreamDrametix", new SoldeNiaVersion(4, 8, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 6, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("Stream", new SoldeNiaVersion(4, 4, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 6, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("DVR+O", new SoldeNiaVersion(7, 13, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 7, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("DVR+O", new SoldeNiaVersion(7, 14, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 8, 0, envService.DeploymentEnvironment, 0));
            MatchedRayfinVersion.Add(("DVR+O", new SoldeNiaVersion(7, 15, 0, envService.DeploymentEnvironment, 0)), new SoldeNiaVersion(4, 9, 0, envService.DeploymentEnvironment, 0));
            // This runs on a thread-pool thread, so the constructor returns before the check ends.
            // IsUpdateAvailable, CurrentVersion and LatestVersion change later, from that thread.
            Task.Run(async () =>
            {
                var isUpdateAvailableTask = await GetIsUpdateAvailableAsync();
                return IsUpdateAvailable = isUpdateAvailableTask;
            });
        }

        /// <summary>
        /// Event is fired when a new Rayfin Rom version has been successfully downloaded.
        /// </summary>
        public event EventHandler<SoldeNiaVersion>? NewRomAvailable;
        /// <summary>
        /// Reads the Rayfin Rom version from the build.prop inside a rom zip file.
        /// </summary>
        public static SoldeNiaVersion? GetRomVersion(FileInfo rom)
        {
            // A non-zip file returns null without being opened.
            if (!rom.Extension.Equals(".zip", StringComparison.InvariantCultureIgnoreCase)) return null;
            var ver = GetBuildPropFromROM(rom, @"rayfin\.rom\.version=(.+)");
            // GetBuildPropFromROM returns an empty string both when the pattern is not found and
            // when the zip cannot be read.
            if (string.IsNullOrEmpty(ver)) return null;
            return SoldeNiaVersion.TryParse(ver, out var cv) ? cv : null;
        }

        /// <summary>
        /// Version of the Rayfin Rom, which is stored on the System Drive.
        /// If multiple, the latest one is taken.
        /// If none exists, the default version is returned.
        /// </summary>
        public SoldeNiaVersion CurrentRomVersion()
        {
            // A missing folder, no zips, or an unreadable version all give defaultVersion, which
            // is displayed as "Unknown".
            if (!Directory.Exists(RomFolder)) return defaultVersion;
            var files = Directory.GetFiles(RomFolder, "*.zip");
            if (!files.Any()) return defaultVersion;
            var file = UpdateService.GetLatestVersion(files.Select(f => new FileInfo(f)));
            var ver = GetRomVersion(file);
            return ver ?? defaultVersion;
        }
        /// <summary>
        /// Downloads the latest Rayfin Rom.  The container is set in the constructor.
        /// </summary>
        public async Task DownloadRomUpdateAsync()
        {
            if (IsDownloading) return;
            // Every download uses this one file name. Because it is a .zip in RomFolder,
            // CurrentRomVersion considers it once it has been written.
            var updateFile = new FileInfo($"{RomFolder}/update.zip");
            // remove file if it failed.
            if (updateFile.Exists)
            {
                // Makes up to six delete attempts (i = 0..5), waiting 1 s after each failure. If
                // the file stays locked, the download is not started.
                var i = 0;
                while (i <= 5)
                {
                    try
                    {
                        updateFile.Delete();
                        break;
                    }
                    catch
                    {
                        await Task.Delay(1000);
                    }
                    i++;
                }
                if (i >= 5)
                {
                    dialog.ShowDialog("Unable to remove the old Rayfin update. Please try again or restart the software. If the problem persists please contact Nautilon support.");
                    return;
                }
            }
            // This is set before the first network await, so a second call returns at the
            // IsDownloading check instead of starting a parallel download.
            IsDownloading = true;
            HasDownloadFailed = false;
            using var http = new HttpClient() { BaseAddress = new Uri("https://updates.example") };
            var mySoldeNiaVersion = GetMaximumRayfinVersion();
            string url = string.Empty;
            try
            {
                // This caps the request to the matched Major.Minor, using 99999 as the upper bound
                // for the lower parts. For example, a max of 4.5.0 requests
                // ".../getlinktolatestmax/{container}/4.5.99999.99999".
                if (mySoldeNiaVersion != null && mySoldeNiaVersion > defaultVersion)
                {
                    url = await (await http.GetAsync($"/api/v2/getlinktolatestmax/{container}/{mySoldeNiaVersion.Major}.{mySoldeNiaVersion.Minor}.99999.99999")).Content.ReadAsStringAsync();
                }
                else
                {
                    // Used when the environment is Unknown or no max is known: the newest build in
                    // the container, without a cap.
                    url = await (await http.GetAsync($"/api/getlinktolatest/{container}")).Content.ReadAsStringAsync();
                }
            }
            catch (Exception e)
            {
                // Any request failure resets the state so the UI shows a failure and the command
                // can be run again.
                System.Console.WriteLine(e);
                IsDownloading = false;
                HasDownloadFailed = true;
                DownloadProgress = 0;
                return;
            }
            var service = new FileDownloadService();
            if (!Directory.Exists(RomFolder))
            {
                Directory.CreateDirectory(RomFolder);
            }

            service.ProgressChanged += (_, e) =>
            {
                // Only progress is marshalled through the dispatcher. The other handlers set
                // properties on whichever thread raises the event.
                dispatcher.Invoke(() => DownloadProgress = e);
            };
            service.DownloadCompleted += (_, __) =>
            {
                // Success is judged by reading a version from the downloaded zip. A file without a
                // readable build.prop version counts as a failed download.
                var ver = GetRomVersion(updateFile);

                IsDownloading = false;
                if (ver is null) // update unsuccessfull
                {
                    HasDownloadFailed = true;
                    DownloadProgress = 0;                    
                }
                else
                {
                    IsUpdateAvailable = false;
                    // set new rayfin rom version
                    NewRomAvailable?.Invoke(this, ver);
                    var match = Regex.Match(ver?.ToString(), VersionNumberPattern);
                    if (match.Success) CurrentVersion = GetDispalyVersion(match);
                }
                
            };
            service.DownloadFailed += (_, __) =>
            {
                IsDownloading = false;
                HasDownloadFailed = true;
                DownloadProgress = 0;
            };
            await service.DownloadFileAsync(url, updateFile.FullName, TimeSpan.FromSeconds(5));
            System.Console.WriteLine();
        }
        /// <summary>
        /// The key is (application abbreviation, application version). The value is the highest
        /// Rayfin Rom version built for that application Major.Minor.
        /// </summary>
        public Dictionary<(string, SoldeNiaVersion), SoldeNiaVersion> MatchedRayfinVersion { get; } = [];

        /// <summary>
        /// Returns the first match from any entry named build.prop, in any folder of the zip. Any
        /// exception is logged and yields an empty string.
        /// </summary>
        private static string GetBuildPropFromROM(FileInfo romfile, string pattern)
        {
            try
            {
                using var zip = ZipFile.Open(romfile.FullName, ZipArchiveMode.Read);
                foreach (var entry in zip.Entries)
                {
                    if (entry.Name == "build.prop")
                    {
                        using var stream = entry.Open();
                        using var reader = new StreamReader(stream);
                        var contents = reader.ReadToEnd();
                        var match = Regex.Match(contents, pattern);
                        if (match.Success)
                        {
                            return match.Groups[1].Value;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            return string.Empty;
        }

        private string GetDispalyVersion(Match match)
        {
            if (envService.DeploymentEnvironment == DeploymentEnvironments.P_Release)
            {
                return $"v{match.Groups[1]}.{match.Groups[2]}.{match.Groups[3]}";
            }
            return "v" + match.Value;
        }

        private string GetDispalyVersion(SoldeNiaVersion ver)
        {
            if (ver == defaultVersion)
                return "Unknown";

            if (envService.DeploymentEnvironment == DeploymentEnvironments.P_Release)
            {
                return $"v{ver.Major}.{ver.Minor}.{ver.Revision}";
            }
            return $"v{ver.Major}.{ver.Minor}.{ver.Revision}.{ver.Build}";
        }

        /// <summary>
        /// Checks the web service for a newer version of the Rayfin Rom.
        /// </summary>
        private async Task<bool> GetIsUpdateAvailableAsync()
        {
            // If no max is found, defaultVersion means no cap is applied when querying.
            SoldeNiaVersion maxVersion = defaultVersion; // default not to update when failing to read max version
            var current = CurrentRomVersion();
            CurrentVersion = GetDispalyVersion(current);

            // When offline, this returns false without contacting the service, and LatestVersion
            // shows "Unknown".
            if(NetworkInterface.GetIsNetworkAvailable() == false)
            {
                LatestVersion = "Unknown";
                EventLog.WriteEntry($"{SKUService.ApplicationAbbrev}:GetIsUpdateAvailableAsync", $"Warning: {SKUService.ApplicationAbbrev} version {myVersion} unable to check for Rom updates in the absence of a network connection.", EventLogEntryType.Warning);
                return false;
            }

            var updateService = new UpdateService(container, current.ToString()!, SimpleIoc.Default.GetInstance<IDialogService>(), envService.DeploymentEnvironment, null);
            string? upd = string.Empty;
            
            // Limit the latest version to the max Rayfin version matched to this application version.
            if (envService.DeploymentEnvironment != DeploymentEnvironments.Unknown)
            {
                maxVersion = GetMaximumRayfinVersion();
 
                if (maxVersion != null && maxVersion > defaultVersion)
                {
                    // This mirrors the cap used in the download URL, so the check and the download
                    // look at the same range.
                    var semi = new SoldeNiaVersion(maxVersion.Major, maxVersion.Minor, 99999, 99999, envService.DeploymentEnvironment, 0);
                    upd = (await updateService.GetLatestVersionAsync(semi))?.ToString();
                }
                else
                {
                    upd = (await updateService.GetLatestVersionAsync())?.ToString();
                    //Anytime the maxVersion is null in Internal testing mode, we let it download since we dont know it, else we would block it on internal and force customers to update in order to test
                    //This is a compromise in logic that reduces checks during testing in other channels
                    EventLog.WriteEntry($"{SKUService.ApplicationAbbrev}:GetIsUpdateAvailableAsync", $"Warning: {SKUService.ApplicationAbbrev} version {myVersion} found it's max Rayfin version to be null and will allow download of {upd}\nIt searched for {SKUService.ApplicationAbbrev} and version {myVersion.Major}.{myVersion.Minor}.x", EventLogEntryType.Warning);
                }
                
            }
            else
            {
                upd = (await updateService.GetLatestVersionAsync())?.ToString();
            }
            // LatestVersion is left unchanged when the service gives nothing or "Unknown".
            if (string.IsNullOrEmpty(upd) == false && upd != "Unknown")
            {
                var match = Regex.Match(upd, VersionNumberPattern);
                if (match.Success)
                {
                    LatestVersion = GetDispalyVersion(match);
                }
                else
                {
                    LatestVersion = $"v{upd}";
                }
                
            }
            
            // An empty or unparsable reply means no update is reported.
            if (!SoldeNiaVersion.TryParse(upd, out var latestVer)) return false;

            // This only writes a warning. The result below still reports an update whenever the
            // latest is newer than the current rom.
            if (envService.DeploymentEnvironment != DeploymentEnvironments.Unknown && maxVersion != null && maxVersion > defaultVersion && CheckIfLatestForMax(latestVer, maxVersion))
            {
                EventLog.WriteEntry($"{SKUService.ApplicationAbbrev}:GetIsUpdateAvailableAsync", $"Warning: {SKUService.ApplicationAbbrev} version {myVersion} has a maximum Rayfin version of {maxVersion} but will allow download of {latestVer}\nTry https://updates.example/api/v2/getlinktolatestmax/rayfinrom/{maxVersion.Major}.{maxVersion.Minor}.99999.99999 in a browser", EventLogEntryType.Warning);
            }
            return current < latestVer;

            // Both Major and Minor must be greater. With a max of 4.5, latest 5.6 gives true, but
            // 5.2 and 4.9 give false.
            bool CheckIfLatestForMax(SoldeNiaVersion v1, SoldeNiaVersion v2)
            {
                //in this method we compare version strings and check that the Major and Minor Version numbers are greater but don't include the patch numbers because they are not important
                return latestVer.Major > maxVersion.Major && latestVer.Minor > maxVersion.Minor;
            }
        }
        /// <summary>
        /// Returns defaultVersion for an Unknown environment, which callers treat as "no cap".
        /// </summary>
        private SoldeNiaVersion GetMaximumRayfinVersion()
        {
            // The lookup order is an exact Major.Minor match for this application, then the
            // previous Minor, then the last entry added for any application. For example, DVR+O
            // 7.16 has no exact match, so it uses 7.15 and gets 4.9.
            if (envService.DeploymentEnvironment == DeploymentEnvironments.Unknown)
            {
                return defaultVersion;
            }
            var hostMatch = MatchedRayfinVersion.Keys.FirstOrDefault(k =>k.Item1 == SKUService.ApplicationAbbrev
                && k.Item2.Major == myVersion.Major
                && k.Item2.Minor == myVersion.Minor);
            // A tuple key with a null name and version equals default, which means no key
            // satisfied the predicate.
            if(hostMatch == default)
            {
                var source = $"{SKUService.ApplicationAbbrev}:GetMaximumRayfinVersion";
                // The constructor always fills the map, so Last() has an entry here.
                EventLog.WriteEntry(source, $"Warning: {SKUService.ApplicationAbbrev} version {myVersion} found no matched rayfin version.\nLast Entry: {MatchedRayfinVersion.Last().Key} => {MatchedRayfinVersion.Last().Value}", EventLogEntryType.Warning);
                

                //If the exact match for Major and Minor isnt found, fallback to the default behaviour where Major matchers must be higher than max and minor matchers must be higher to update
                hostMatch = MatchedRayfinVersion.Keys.FirstOrDefault(k => k.Item1 == SKUService.ApplicationAbbrev
                    && k.Item2.Major == myVersion.Major //host Major is lower than what we know
                    && k.Item2.Minor == myVersion.Minor - 1); // Minor was passed-over by the update, e.g. host = "3.8.0.4", rayfin rom max = "3.7.0.1" so we need to update minor to "3.9.0.0" while allow "3.8.0.5" (i.e bump obly patch)
                if (hostMatch != default)
                {
                    return MatchedRayfinVersion[hostMatch];
                }
                else
                {
                    return MatchedRayfinVersion.Last().Value;
                }                
            }
            return MatchedRayfinVersion[hostMatch];            
        }

        /// <summary>
        /// This is a relative path, so it resolves against the process's current directory.
        /// </summary>
        private const string RomFolder = "SoldeNiaSoftwareUpdate/Rom";
        private readonly string container;
        private readonly IDialogService dialog;

        private readonly SymeBex.Interfaces.IDispatcher dispatcher;
        private readonly SoldeNiaVersion myVersion;
        private readonly DravaFen.Services.EnvironmentService envService = SimpleIoc.Default.GetInstance<EnvironmentService>();
        private int downloadProgress;
        private RelayCommand? downloadRomCmd;
        private bool hasDownloadFailed;
        private bool isDownloading;
        private bool isUpdateAvailable;
        /// <summary>
        /// Three numeric parts are required and a fourth is optional. Group 4 is empty for "4.5.0".
        /// </summary>
        private const string VersionNumberPattern = @"(\d+)\.(\d+)\.(\d+)(?:\.(\d+))?"; // Regular expression pattern to match the version number    

        /// <summary>
        /// Version of the currently loaded Rayfin Rom. This version corresponds to the Rayfin rom which is embedded in the Rayfin hardware.
        /// </summary>
        public string CurrentVersion
        {
            get => currentVersion;
            private set => Set(ref currentVersion, value);
        }

        /// <summary>
        /// Progress while downloading the Rayfin Rom
        /// </summary>
        public int DownloadProgress
        {
            get => downloadProgress;
            set => Set(ref downloadProgress, value);
        }

        /// <summary>
        /// Command to initiate download of a new Rayfin Rom.
        /// </summary>
        public RelayCommand DownloadRomCmd => downloadRomCmd ?? (downloadRomCmd = new RelayCommand(async () => await DownloadRomUpdateAsync(), !IsDownloading));

        /// <summary>
        /// Has the Rayfin Rom download failed.
        /// </summary>
        public bool HasDownloadFailed
        {
            get => hasDownloadFailed;
            private set => Set(ref hasDownloadFailed, value);
        }

        /// <summary>
        /// Is the Rayfin Rom currently being downloaded.
        /// </summary>
        public bool IsDownloading
        {
            get => isDownloading;
            set => Set(ref isDownloading, value);
        }

        /// <summary>
        /// Is an update available to be downloaded.
        /// </summary>
        public bool IsUpdateAvailable
        {
            get => isUpdateAvailable;
            set => Set(ref isUpdateAvailable, value);
        }

        /// <summary>
        /// These show "Unknown" until the background check started in the constructor assigns them.
        /// </summary>
        private string currentVersion = "Unknown";
        private string latestVersion = "Unknown";

        /// <summary>
        /// Latest version of the Rayfin Rom, which is available from web service.
        /// </summary>
        public string LatestVersion
        {
            get => latestVersion;
            private set => Set(ref latestVersion, value);
        }
    }
}
