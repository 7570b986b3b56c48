/*
 * Acts as the single entry point the inspection front end calls, turning each request into calls
 * on the recording, streaming, event, audio, path-template and recent-inspection services it is
 * given. Choosing an inspection directory is the centre of it: SetInspectionDirectory or
 * StartInspection store the directory here and push it into the grid path source and the events
 * service. The configuration file and the inspection listing both depend on that directory.
 * Starting and stopping recording drive the in-progress overlay flag, which the grid recorder's
 * state event also clears. The directory-browsing helpers list folders while hiding system, hidden
 * and well-known Windows folders.
 */
using EmbedIO;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MPLATFORMLib;
using Newtonsoft.Json;
using SoldeNia.Core.Features.DefinedData;
using SoldeNia.Core.Interfaces;
using SoldeNia.Inspector.WPF.UI.Interfaces;
using SoldeNia.Inspector.WPF.UI.Models;
using SoldeNia.Standard.Helpers;
using DravaFen.Features.Grid;
using DravaFen.ViewModels;
using SymeBex.Enums;
using SymeBex.Helpers;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Features.Inspector
{
    public class InspectorService : ObservableObject
    {
        /// <summary>
        /// Name of the JSON file that ConfigureInspection writes into the inspection directory and
        /// GetInspectionConfiguration reads back.
        /// </summary>
        private const string InspectionConfigFile = "inspection.json";

        /// <summary>
        /// Two instances of the same recording service type: gridRecordingVM backs recording state,
        /// split time, tag re-evaluation and framegrabs, while clipRecordingVM is used only by
        /// StartClip and StopClip.
        /// </summary>
        private readonly SyncRecordingService clipRecordingVM;
        private readonly DefinedDataRepo dataRepo;
        private readonly IDispatcher dispatcher;
        private readonly EventsService eventsService;
        private readonly GlobalSettingsVM globalSettings;
        private readonly DravaFen.Services.GridPathSourceService gridPathSourceService;
        private readonly SyncRecordingService gridRecordingVM;
        private readonly InspectorStreamingService inspectorStreamingService;
        private readonly IEnumerable<PreviewVM> previews;
        private readonly RecentInspectionService recentInspectionService;
        private readonly SKUVM skuvm;
        private readonly ITimeSourceService timeSourceService;
        private InspectorAudioService audioService;
        private RelayCommand hideOverlayCmd;
        private bool isInspectionStarted;
        private bool showInspectionInProgressOverlay;

        public InspectorService(InspectorAudioService audioService, DefinedDataRepo dataRepo,
            IEnumerable<PreviewVM> previews, RecentInspectionService recentInspectionService,
            DravaFen.Services.GridPathSourceService gridPathSourceService, SyncRecordingService gridRecordingVM,
            SyncRecordingService clipRecordingVM, InspectorStreamingService inspectorStreamingService,
            EventsService eventsService, ITimeSourceService timeSourceService, IDispatcher dispatcher,
            GlobalSettingsVM globalSettings, SKUVM skuvm)
        {
            this.audioService = audioService;
            this.dataRepo = dataRepo;
            this.previews = previews;
            this.recentInspectionService = recentInspectionService;
            this.gridPathSourceService = gridPathSourceService;
            this.gridRecordingVM = gridRecordingVM;
            this.clipRecordingVM = clipRecordingVM;
            this.inspectorStreamingService = inspectorStreamingService;
            this.eventsService = eventsService;
            this.timeSourceService = timeSourceService;
            this.dispatcher = dispatcher;
            this.globalSettings = globalSettings;
            this.skuvm = skuvm;

            // Hides the overlay whenever the grid recorder reports any state other than Recording,
            // so the overlay also clears if recording ends without StopRecordingAsync being
            // called.
            gridRecordingVM.RecordingStateChanged += (_, e) =>
            {
                if (e != RecordingStates.Recording)
                {
                    ShowInspectionInProgressOverlay = false;
                }
            };
        }

        public InspectorAudioService AudioService { get => audioService; private set => Set(nameof(AudioService), ref audioService, value); }
        /// <summary>
        /// Created on first access and then reused, so every binding sees the same command
        /// instance.
        /// </summary>
        public RelayCommand HideOverlayCmd => hideOverlayCmd ?? (hideOverlayCmd = new RelayCommand(() =>
                                                                                                        {
                                                                                            ShowInspectionInProgressOverlay = false;
                                                                                        }));

        /// <summary>
        /// Set only by SetInspectionDirectory and null until a directory is chosen;
        /// ConfigureInspection and GetInspectionConfiguration skip the config file while it is
        /// null.
        /// </summary>
        public string? InspectionDirectory { get; private set; }
        public bool IsInspectionStarted { get => isInspectionStarted; private set => Set(nameof(IsInspectionStarted), ref isInspectionStarted, value); }

        public bool ShowInspectionInProgressOverlay
        {
            get => showInspectionInProgressOverlay;
            set => Set(nameof(ShowInspectionInProgressOverlay), ref showInspectionInProgressOverlay, value);
        }

        /// <summary>
        /// Each recognised key is applied on its own, and a missing key leaves that setting
        /// unchanged; a SplitTimeMinutes or ReevaluateTags value that does not parse, such as "ten"
        /// or "yes", is silently ignored.
        /// </summary>
        public void ConfigureInspection(Dictionary<string, string>? config)
        {
            if (config == null)
            {
                return;
            }

            if (config.ContainsKey("DirectoryTemplate"))
                SetDirectoryTemplate(config["DirectoryTemplate"]);

            if (config.ContainsKey("FilenameTemplate"))
                SetFilenameTemplate(config["FilenameTemplate"]);

            if (config.ContainsKey("SplitTimeMinutes"))
                if (int.TryParse(config["SplitTimeMinutes"], out int splitTimeMinutes))
                    SetFileSplit(splitTimeMinutes);

            if (config.ContainsKey("ReevaluateTags"))
                if (bool.TryParse(config["ReevaluateTags"], out bool reevaluateTags))
                    SetReevaluateTags(reevaluateTags);

            // The whole dictionary is saved so GetInspectionConfiguration can return it later,
            // including keys not applied above such as ShowVideoPreview; nothing is written before
            // an inspection directory is set.
            if (InspectionDirectory != null)
                File.WriteAllText(Path.Combine(InspectionDirectory, InspectionConfigFile), JsonConvert.SerializeObject(config));
        }

        public int CountInputs()
        {
            // Counts only started previews; a null preview collection yields 0.
            return previews?.Count(p => p.IsStarted) ?? 0;
        }

        public async Task<Dictionary<int, string>> CreateAddressesAsync(string ipAddress)
        {
            // Existing streams are stopped before new ports are handed out, so no output keeps
            // streaming to an earlier address.
            inspectorStreamingService.StopStream();
            return await inspectorStreamingService.CreateAddressesAsync(ipAddress);
        }

        public void CreateDirectory(string directory)
        {
            if (Directory.Exists(directory))
            {
				return;
            }

            Directory.CreateDirectory(directory);
        }

        public void CreateEvent(string eventName)
        {
            eventsService.CreateEvent(eventName);
        }

        public void CreateEvent(string eventName, string fieldNames)
        {
            eventsService.CreateEvent(eventName, fieldNames);
        }

        /// <summary>
        /// Lists drive roots except optical drives. The result has the same dictionary shape as
        /// GetDirectories, but under an empty key because there is no parent directory.
        /// </summary>
        public Dictionary<string, IEnumerable<string>>? GetAllDrives()
        {
            IEnumerable<string> output = DriveInfo.GetDrives().Where(d => d.DriveType != DriveType.CDRom).Select(d => d.Name);
            return new Dictionary<string, IEnumerable<string>> { { string.Empty, output } };
        }

        public IEnumerable<string>? GetAllInspectionDirectories()
        {
            // Returns null rather than an empty list when no directory is set or it no longer
            // exists on disk.
            if (string.IsNullOrEmpty(InspectionDirectory) || !Directory.Exists(InspectionDirectory))
            {
                return null;
            }

            return FilesFolders.GetAllDirectories(InspectionDirectory);
        }

        public IEnumerable<string> GetDataFields()
        {
            // Returns the keys of the combined defined data, leaving out empty keys and the
            // Checksum entry.
            return dataRepo.CombinedData.Select(d => d.Key).Where(d => !string.IsNullOrEmpty(d) && d != "Checksum");
        }

        public string GetDataForEventCSV(string eventName)
        {
            return eventsService.GetDataForEventCSV(eventName);
        }

        public Dictionary<string, IEnumerable<string>> GetDirectories(string directory)
        {
            // A bare drive such as "C:" becomes "C:\", because on Windows "C:" alone means the
            // current directory on that drive rather than its root.
            if (directory.Length == 2 && directory.EndsWith(":"))
            {
                directory += @"\";
            }

            List<string> directories = GetFilteredDirectories(directory);

            return new Dictionary<string, IEnumerable<string>> { { directory, directories } };
        }

        /// <summary>
        /// Maps every visible subdirectory below the given one, at any depth, to its parent path.
        /// For example, for D:\ with child A that has child B, the result is {D:\A → D:\, D:\A\B →
        /// D:\A}.
        /// </summary>
        public Dictionary<string, string> GetDirectoriesRecursive(string directory)
        {
            if (directory.Length == 2 && directory.EndsWith(":"))
            {
                directory += @"\";
            }

            var directoryDict = new Dictionary<string, string>();

            foreach (string d in GetFilteredDirectories(directory))
            {
				directoryDict.Add(Path.Combine(directory, d), directory);
			}

            // The loop bound is reread on every pass, so entries added during the loop are
            // expanded in turn and the walk continues until no new folders appear. Each pass
            // rebuilds an array to fetch the i-th entry.
            for (int i = 0; i < directoryDict.Count; i++)
            {
                var kvp = directoryDict.ToArray()[i];

                foreach (string d in GetFilteredDirectories(kvp.Key))
                {
                    directoryDict.Add(Path.Combine(kvp.Key, d), kvp.Key);
                }
            }

            return directoryDict;
        }

        public Dictionary<string, int> GetDirectoryContentsCount(string directory)
        {
            if (directory.Length == 2 && directory.EndsWith(":"))
            {
                directory += @"\";
            }

            // Counts files plus subdirectories directly inside the directory. The count is not
            // recursive and skips the hidden/system filtering of GetFilteredDirectories.
            var di = new DirectoryInfo(directory);
            int count = di.GetFiles().Count() + di.GetDirectories().Count();
            return new Dictionary<string, int> { { directory, count } };
        }

        public Dictionary<string, string> GetEventInfo(string eventName)
        {
            // The format is year-month-day, a space, then hours, minutes and seconds with no
            // separators, then milliseconds after a dot. It matches GetTimestamp and the loggers.
            var timestamp = timeSourceService.Now().ToString("yyyy-MM-dd HHmmss.fff");
            var data = eventsService.GetDataForEventCSV(eventName);

            return new Dictionary<string, string> { { "Timestamp", timestamp }, { "Data", data } };
        }

        public async Task<IEnumerable<string>> GetEventsAsync()
        {
            return (await eventsService.GetEventsAsync()).Select(e => e.Name);
        }

        public Dictionary<string, string> GetInspectionConfiguration()
        {
            var configPath = InspectionDirectory == null ? null : Path.Combine(InspectionDirectory, InspectionConfigFile);

            // File.Exists returns false for a null path, so with no inspection directory the
            // current defaults below are returned; the default ShowVideoPreview value is always
            // "true".
            if (!File.Exists(configPath))
            {
				return new Dictionary<string, string>
				{
					{ "DirectoryTemplate", gridPathSourceService.DirectoryTemplate },
					{ "FilenameTemplate", gridPathSourceService.FilenameTemplate },
					{ "SplitTimeMinutes", gridRecordingVM.SplitTimeMinutes.ToString() },
					{ "ReevaluateTags", gridRecordingVM.ReevaluateTags.ToString() },
					{ "ShowVideoPreview", "true" },
				};
			}

            // Returns exactly what ConfigureInspection last saved, so any key missing from that
            // save is missing here too.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(configPath));
        }

        public IEnumerable<string> GetPreviousInspections()
        {
			// Entries whose folder no longer exists are left out of the result but stay in the
			// stored list. Reversing puts the most recently added directory first, since
			// AddRecentInspection appends.
			var recents = recentInspectionService.RecentInspections.Where(i => Directory.Exists(i)).ToList();
			recents.Reverse();
			return recents;
        }

        public RecordingStates GetRecordingState()
        {
            return gridRecordingVM.RecordingState;
        }

        public Dictionary<int, RecordingStates> GetRecordingStates()
        {
            return gridRecordingVM.GetRecordingStates();
		}

		public Dictionary<int, string>? GetStartedChannelNames()
        {
            // Keyed by each started preview's Id, with the object name read from its source; Ids
            // must be distinct among started previews, because Add throws on a repeated key.
            var channelNames = new Dictionary<int, string>();

            foreach (PreviewVM vm in previews.Where(p => p.IsStarted))
            {
                (vm.Preview.GetSource() as IMObject).ObjectNameGet(out string objName);
                channelNames.Add(vm.Id, objName);
            }

            return channelNames;
        }

        public string GetTimestamp()
        {
            return timeSourceService.Now().ToString("yyyy-MM-dd HHmmss.fff");
        }

        public bool IsAudioConnected() => audioService.IsConnected();

        public bool IsAudioRecording() => audioService.IsRecording();

        public bool IsRecording()
        {
            return gridRecordingVM.IsRecording;
        }

        /// <summary>
        /// Returns the event name when the events service accepts the event and an empty string
        /// otherwise, as TakeEventAsync does.
        /// </summary>
        public async Task<string> LogEventAsync(DateTime timestamp, string eventName, string note,
                    string data)
        {
            if (await eventsService.TakeEventAsync(timestamp, eventName, note, data))
            {
                return eventName;
            }

            return string.Empty;
        }

        public void OpenAudioStream(string address)
        {
            audioService.OpenAudioStream(address);
        }

        public void RemoveInspection(string directory)
        {
            recentInspectionService.RemoveRecentInspection(directory);
        }

        public void SetDirectoryTemplate(string directoryTemplate)
        {
            gridPathSourceService.SetDirectoryTemplate(directoryTemplate);
        }

        public void SetFilenameTemplate(string filename)
        {
            gridPathSourceService.SetFilenameTemplate(filename);
        }

        public void SetFileSplit(int splitTimeMinutes)
        {
            gridRecordingVM.SplitTimeMinutes = splitTimeMinutes;
        }

        public void SetInspectionDirectory(string directory)
        {
            try
            {
                // GetFullPath is called only to check that the path is well formed, and any
                // exception it throws becomes an HTTP 400 through EmbedIO. The directory is stored
                // as given rather than as the full path, and it is not created here.
                _ = Path.GetFullPath(directory);
            }
            catch
            {
                throw HttpException.BadRequest("Directory is invalid.");
            }

            // The same directory becomes the grid path source's base directory and is passed to
            // the events service.
            InspectionDirectory = directory;
            gridPathSourceService.SetBaseDirectory(new DirectoryInfo(directory));
            eventsService.SetInspectionDirectory(directory);
        }

        public void SetReevaluateTags(bool value)
        {
            gridRecordingVM.ReevaluateTags = value;
        }

        public async Task StartClip()
        {
            await clipRecordingVM.StartRecordingAsync();
        }

        public void StartInspection(string directory)
        {
            // The directory is set and validated before the flag is raised and before it joins the
            // recent list, so an invalid path throws without marking the inspection started.
            SetInspectionDirectory(directory);
            IsInspectionStarted = true;
            recentInspectionService.AddRecentInspection(directory);
        }

        public async Task StartRecordingAsync()
        {
            // The overlay is shown before recording starts. When the SKU reports more than one
            // channel, the view is switched to grid mode before the recorder starts.
            await SetInspectionInProgressVisibility(true);
            if (skuvm.NumberOfChannels > 1)
            {
                globalSettings.ToGridModeCmd.Execute(null);
			}

			await gridRecordingVM.StartRecordingAsync();
            SetInspectionInProgressVisibility(true);
        }

        public async Task<string> StartStreamingAsync(int index)
        {
            return await inspectorStreamingService.StartStreamAsync(index);
        }

        public async Task StopClip()
        {
            await clipRecordingVM.StopRecordingAsync();
        }

        public async Task StopRecordingAsync()
        {
            await gridRecordingVM.StopRecordingAsync();
			// Clears the overlay after the recorder has stopped; the RecordingStateChanged handler
			// may already have cleared it.
			ShowInspectionInProgressOverlay = false;
        }

        public void StopStreaming()
        {
            inspectorStreamingService.StopStream();
        }

        public async Task<string> TakeEventAsync(string eventName)
        {
            if (await eventsService.TakeEventAsync(eventName))
            {
                return eventName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns true once the framegrab has been triggered on the grid recorder, whatever the
        /// grab itself produced.
        /// </summary>
        public bool TakeFramegrab()
        {
            gridRecordingVM.TakeFramegrab();
            return true;
        }

        /// <summary>
        /// Keeps subfolders whose names do not start with "$" and that are neither system nor
        /// hidden, then drops well-known Windows folder names. That name match is exact and
        /// case-sensitive, so "windows" would remain.
        /// </summary>
        private List<string> GetFilteredDirectories(string d)
        {
            var di = new DirectoryInfo(d);
            var directories = di.GetDirectories().Where(a => !a.Name.StartsWith("$") && !a.Attributes.HasFlag(FileAttributes.System) && !a.Attributes.HasFlag(FileAttributes.Hidden)).Select(b => b.Name).ToList();
            directories.Remove("Microsoft");
            directories.Remove("Windows");
            directories.Remove("Program Files");
            directories.Remove("Program Files (x86)");
            directories.Remove("PerfLogs");
			directories.Remove("SymCache");
            return directories;
        }

        private async Task SetInspectionInProgressVisibility(bool value)
        {
            // Task.Run moves the wait onto a pool thread while dispatcher.Invoke applies the
            // change on the dispatcher's thread, so the awaiting caller's thread is not blocked.
            await Task.Run(() => dispatcher.Invoke(() => ShowInspectionInProgressOverlay = value));
        }
    }
}
