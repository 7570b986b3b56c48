/*
 * Runs one channel's blackbox recording. It starts an encoder on the first started preview input
 * and writes time-stamped mp4 files into a chosen directory. A five-second timer checks the drive,
 * the directory and the transport state, sets the Error text, and restarts the encoder when it is
 * not started. When an input starts or stops, the recording is restarted or stopped. A
 * FolderWatcherService reports when the folder passes GBLimit, and the oldest file is then
 * deleted. A live instance receives new settings through ApplySettingsAsync from an instance built
 * by the id-only JSON constructor; in that instance the encoder, watcher and dialog stay null.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using SoldeNia.Core.Interfaces;
using SoldeNia.Standard.Interfaces;
using SymeBex.Attributes;
using SymeBex.DVR.Models;
using SymeBex.DVR.Services;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using DialogResult = System.Windows.Forms.DialogResult;
using Timer = System.Timers.Timer;

namespace SymeBex.DVR.ViewModels
{
    /// <summary>
    /// This is both a settings object (ISetting, keyed by Id) and the view model that the blackbox
    /// commands and status text bind to.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class BlackboxService : ObservableObject, ISetting, IId
    {
        /// <summary>
        /// The unit is megabytes. The free-space check multiplies bytes by 0.000001, so recording
        /// reports the drive as full at 300 MB or less.
        /// </summary>
        private const int MinimumSpaceRequired = 300;
        private readonly IDialogService dialog;
        private readonly IEncoder encoder;
        private readonly IEnumerable<IPreviewInput> inputs;

        /// <summary>
        /// Started only by the dependency-injection constructor. It runs every five seconds on a
        /// thread-pool thread.
        /// </summary>
        private readonly Timer recordingMonitor = new Timer
        {
            Interval = TimeSpan.FromSeconds(5).TotalMilliseconds,
        };

        private readonly ITimeSourceService timeSource;

        private TimeSpan approxTimeLimit;

        private DirectoryInfo blackBoxDirectory;

        private bool downscaleBlackbox = true;

        private string error = "Blackbox is working correctly";

        private float gbLimit = 100;

        private bool isBlackBoxEnabled;

        private bool isStarted;

        private bool isStartInProgress;

        /// <summary>
        /// These two start at DateTime.MinValue, so the first alert of each kind shows at once.
        /// After that, each alert shows at most once every ten minutes.
        /// </summary>
        private DateTime lastAlmostFullAlert;

        private DateTime noDirectoryAlert;

        private RelayCommand openFolderCmd;

        private FileInfo path;

        private RelayCommand selectDirectoryCmd;

        private RelayCommand startCmd;

        private RelayCommand stopCmd;

        /// <summary>
        /// This is the handle returned by the last successful encoder start. It stays null until a
        /// start succeeds, and StopAsync and the state check both depend on it.
        /// </summary>
        private ITransport transport;

        private FolderWatcherService watcher;
        private bool useGPU = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="BlackboxService"/> class.
        /// </summary>
        /// <param name="id"> The id. </param>
        [JsonConstructor]
        public BlackboxService(int id)
        {
            // Only Id is set here, which leaves encoder, watcher, dialog and the input list null.
            // Setters that touch the encoder or the watcher therefore check for null first.
            Id = id;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BlackboxService"/> class.
        /// </summary>
        /// <param name="encoder">  The encoder. </param>
        /// <param name="inputs"> The inputs. </param>
        /// <param name="id">      The 'id' position. </param>
        /// <param name="watcher"> The watcher service for alerting when limits are exceeded. </param>
        /// <param name="dialog"> The dialog. </param>
        /// <param name="timeSource"> The time source. </param>
        [GalaSoft.MvvmLight.Ioc.PreferredConstructorAttribute]
        public BlackboxService(IEncoder encoder, IEnumerable<IPreviewInput> inputs, int id, FolderWatcherService watcher, IDialogService dialog, ITimeSourceService timeSource) : this(id)
        {
            // Only the dialog is checked for null. The watcher is used on the next line, so a null
            // watcher fails there with a NullReferenceException instead.
            if (dialog == null) throw new ArgumentNullException(paramName: nameof(dialog));

            this.encoder = encoder;
            this.inputs = inputs;
            this.watcher = watcher;
            this.dialog = dialog;
            this.timeSource = timeSource;
            // Subscribes to IsStartedChanged on each input, so starting or stopping any input
            // restarts or stops the recording.
            this.watcher.LimitExceeded += Watcher_LimitExceeded;

            //NOTE: Would be better to handle this as a weak event
            foreach (IPreviewInput input in inputs)
            {
                input.IsStartedChanged += Input_IsStartedChanged;
            }

            recordingMonitor.Elapsed += RecordingTimer_Elapsed;
            recordingMonitor.Start();
        }

        [JsonIgnore]
        public TimeSpan ApproxTimeLimit
        {
            get => approxTimeLimit;
            set => Set(field: ref approxTimeLimit, newValue: value);
        }

        public DirectoryInfo BlackBoxDirectory
        {
            get => blackBoxDirectory;
            set => Set(field: ref blackBoxDirectory, newValue: value);
        }

        public bool DownscaleBlackbox
        {
            get => downscaleBlackbox;
            set
            {
                // Set returns false when the value is unchanged, so the encoder is only touched on
                // a real change.
                if (!Set(field: ref downscaleBlackbox, newValue: value)) return;
                if (encoder == null) return;
                encoder.ForceScaling = value;
            }
        }

        [JsonIgnore]
        public string Error
        {
            get => error;
            set => Set(field: ref error, newValue: value);
        }

        public float GBLimit
        {
            get => gbLimit;
            set
            {
                // A new limit is passed to the watcher and the time estimate is recomputed. An
                // equal value does neither of these.
                if (Set(field: ref gbLimit, newValue: value))
                {
                    if (watcher != null) watcher.GBLimit = value;

                    SetApproxTimeLimit();
                }
            }
        }

        [PrimaryKey]
        public int Id { get; set; }

        public bool IsBlackBoxEnabled
        {
            get => isBlackBoxEnabled;
            set => Set(field: ref isBlackBoxEnabled, newValue: value);
        }

        [JsonIgnore]
        public bool IsStarted
        {
            get => isStarted;
            private set => Set(field: ref isStarted, newValue: value);
        }

        [JsonIgnore]
        public RelayCommand OpenFolderCmd
        {
            // The command is created on first access and reused after that. It opens the folder in
            // Explorer, or shows a dialog when the folder is missing or Explorer cannot start.
            get => openFolderCmd ?? (openFolderCmd = new RelayCommand(() =>
            {
                if (Directory.Exists(BlackBoxDirectory?.FullName))
                {
                    var psi = new ProcessStartInfo
                    {
                        Arguments = BlackBoxDirectory.FullName,
                        FileName = "explorer.exe",
                    };

                    try
                    {
                        Process.Start(psi);
                    }
                    catch
                    {
                        dialog.Show("Unable to open " + BlackBoxDirectory.FullName +
                                           ". Try opening manually from Windows Explorer.", "SoldeNia", MessageBoxButton.OK);
                    }
                }
                else
                {
                    dialog.Show(BlackBoxDirectory?.FullName + " Directory does not exist!", "SoldeNia", MessageBoxButton.OK);
                }
            }));
        }

        [JsonIgnore]
        public FileInfo Path
        {
            get => path;
            set
            {
                Set(field: ref path, newValue: value);
            }
        }

        [JsonIgnore]
        public RelayCommand SelectDirectoryCmd
        {
            // The estimate is recomputed even when the dialog is cancelled and the directory is
            // unchanged.
            get => selectDirectoryCmd ?? (selectDirectoryCmd = new RelayCommand(() =>
            {
                var folderDialog = new FolderBrowserDialog();
                if (folderDialog.ShowDialog() == DialogResult.OK)
                    BlackBoxDirectory = new DirectoryInfo(folderDialog.SelectedPath);

                SetApproxTimeLimit();
            }));
        }

        [JsonIgnore]
        public RelayCommand StartCmd
        {
            // Enabling comes first, and the command backs out (disabling again) when no folder is
            // chosen or no input is running. Folder watching starts only after that, so if a start
            // fails inside StartAsync the folder is still watched.
            get => startCmd ?? (startCmd = new RelayCommand(async () =>
            {
                IsBlackBoxEnabled = true;

                if (BlackBoxDirectory == null)
                {
                    var folderDialog = new FolderBrowserDialog();
                    if (folderDialog.ShowDialog() == DialogResult.OK)
                    {
                        BlackBoxDirectory = new DirectoryInfo(folderDialog.SelectedPath);
                    }
                    else
                    {
                        IsBlackBoxEnabled = false;
                        return;
                    }
                }

                SetApproxTimeLimit();

                if (!IsStarted)
                {
                    if (StartedInput == null)
                    {
                        IsBlackBoxEnabled = false;
                        return;
                    }

                    await StartAsync();
                }

                // Path.Combine with a single argument returns that path unchanged, so this watches
                // the blackbox directory itself.
                watcher.SetFolder(folder: new DirectoryInfo(path: System.IO.Path.Combine(BlackBoxDirectory.FullName)));
            }));
        }

        [JsonIgnore]
        public RelayCommand StopCmd
        {
            // Disabling first stops the five-second check from starting the recording again after
            // StopAsync.
            get => stopCmd ?? (stopCmd = new RelayCommand(async () =>
            {
                IsBlackBoxEnabled = false;

                await StopAsync();
            }));
        }

        public bool UseGPU
        {
            get => useGPU;
            set
            {
                if (!Set(field: ref useGPU, newValue: value)) return;
                if (encoder == null) return;
                encoder.UseGPU = value;
            }
        }

        /// <summary>
        /// This is the first input reporting IsStarted == true. Null entries are skipped, and the
        /// result is null when no input is started or when the instance was built from JSON.
        /// </summary>
        private IPreviewInput StartedInput => inputs?.FirstOrDefault(i => i?.IsStarted == true);

        /// <summary>
        /// Copies the clone's settings in an order that matters: the directory and limit reach the
        /// watcher before UseGPU and DownscaleBlackbox reach the encoder. When the clone has
        /// recording enabled and an input is running, recording starts.
        /// </summary>
        public async Task ApplySettingsAsync(BlackboxService clone)
        {
            BlackBoxDirectory = clone.BlackBoxDirectory;
            IsBlackBoxEnabled = clone.IsBlackBoxEnabled;
            // The watcher receives the limit directly. This is needed because the GBLimit setter
            // does nothing when the value is equal to the current one.
            GBLimit = watcher.GBLimit = clone.GBLimit;
            watcher.SetFolder(folder: BlackBoxDirectory);
            UseGPU = clone.UseGPU;
            DownscaleBlackbox = clone.DownscaleBlackbox;

            if (IsBlackBoxEnabled)
            {
                SetApproxTimeLimit();

                if (StartedInput == null)
                {
                    Error = "Could not find input. (1)";
                    return;
                }

                await StartAsync();
            }
        }

        /// <summary>
        /// The untyped overload casts the object to BlackboxService, so passing any other type
        /// throws InvalidCastException.
        /// </summary>
        public Task ApplySettingsAsync(object clone) => ApplySettingsAsync((BlackboxService)clone);

        /// <summary>
        /// This is an async void event handler, so its awaits run after the event call has already
        /// returned. A true value restarts the recording so the new input resolution is used; false
        /// or null stops it.
        /// </summary>
        private async void Input_IsStartedChanged(object sender, bool? e)
        {
            if (e == true)
            {
                SetApproxTimeLimit();
            }

            // The estimate is updated before this check, so it stays current even while recording
            // is disabled.
            if (!IsBlackBoxEnabled || BlackBoxDirectory == null) return;

            //Input started, restart
            if (e == true)
            {
                if (sender is not IPreviewInput input)
                {
                    Error = "Could not find input. (2)";
                    return;
                }

                //Restart to use new resolution
                await StopAsync();
                await StartAsync();
            }

            //Input stopped
            else
            {
                await StopAsync();
            }
        }

        //Checks the state and error, and sets boolean for state in UI or handles/displays errors
        private async void RecordingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // With no directory and recording disabled, Error and IsStarted are left unchanged.
            if (BlackBoxDirectory == null && !IsBlackBoxEnabled) return;

            if (BlackBoxDirectory == null)
            {
                Error = "Error: No directory selected.";
                return;
            }

            // While StartAsync is running, the state check is skipped, so the timer does not
            // restart a start that is still in progress.
            if (isStartInProgress)
            {
                Error = "Start in progress...";
                return;
            }

            // IsStarted is refreshed from the transport on every tick. It is false while transport
            // is null.
            IsStarted = transport?.GetState() == MPLATFORMLib.eMState.State_Started;

            Error = string.Empty;

            // When disabled, the tick ends here with an empty Error. The drive and directory
            // checks below run only while recording is enabled.
            if (!IsBlackBoxEnabled) return;

            if (StartedInput == null)
            {
                Error = "Could not find input. (3)";
                return;
            }

            //First check to make sure the drive is ready & has enough free space to record
            DriveInfo drive;
            try
            {
                drive = new DriveInfo(driveName: BlackBoxDirectory.Root.FullName);
            }
            catch
            {
                Error = "Error: Drive: " + BlackBoxDirectory.Root.FullName + " does not exist.";
                return;
            }

            if (drive == null)
            {
                Error = "Error: Drive: " + BlackBoxDirectory.Root.FullName + " does not exist.";
                return;
            }

            if (!drive.IsReady)
            {
                Error = "Error: Drive: " + BlackBoxDirectory.Root.FullName + " is not ready.";
                return;
            }

            // For example, 250,000,000 free bytes is 250 MB, which is at or below 300 MB, so the
            // drive is reported full.
            if (drive.AvailableFreeSpace * 0.000001 <= MinimumSpaceRequired)
            {
                Error = "Error: Drive: " + drive.Name + " is full.";
                return;
            }

            // This only warns and recording continues. For example, with 1,000 GB total, the
            // warning shows when free space is 100 GB or less.
            if (drive.AvailableFreeSpace <= drive.TotalSize * .1)
            {
                if (DateTime.Now - lastAlmostFullAlert > TimeSpan.FromMinutes(10))
                {
                    dialog.Show("Drive: " + drive.Name + " has less than 10% space remaining.", "SoldeNia", MessageBoxButton.OK);
                    lastAlmostFullAlert = DateTime.Now;
                }
            }

            //Next create directory if it doesnt exist
            var directory = new DirectoryInfo(BlackBoxDirectory.FullName);
            if (!directory.Exists)
            {
                Error = $"Directory: {BlackBoxDirectory} does not exist.  Trying to create.";

                try
                {
                    BlackBoxDirectory.Create();
                }
                catch
                {
                    if (DateTime.Now - noDirectoryAlert > TimeSpan.FromMinutes(10))
                    {
                        dialog.Show(
                            $"The directory {BlackBoxDirectory} does not exist, and can't be created.\nBlackbox cannot continue recording." +
                            "", "SoldeNia", MessageBoxButton.OK);
                        noDirectoryAlert = DateTime.Now;
                    }

                    Error = $"Error: Cannot create {BlackBoxDirectory}.";
                    return;
                }
            }

            //Last, restart the encoder if the state is idle? or anything besides recording or standby
            if (IsStarted)
            {
                Error = "Blackbox is working correctly";
            }
            else
            {
                Error = "Unknown Error.";

                await StopAsync();
                await StartAsync();
            }
        }

        private void SetApproxTimeLimit()
        {
            // With no started input there is no resolution to use, so the previous estimate is
            // kept.
            if (StartedInput == null) return;
            float bitrate = Helpers.Encoding.GetBitrate(resolution: StartedInput.GetResolution(),
                encoder: transport?.Codec ?? "mpeg4");
            // GBLimit times 8000 gives megabits, and dividing by the estimate gives seconds. For
            // example, 100 GB at 1080p with the "mpeg4" fallback: GetBitrate gives 4 × 3 = 12, and
            // 800000 / 12 ≈ 66,667 s, about 18.5 hours.
            ApproxTimeLimit = TimeSpan.FromSeconds((double)(GBLimit * 8000 / bitrate));
        }

        private async Task StartAsync()
        {
            if (BlackBoxDirectory == null) return;

            var input = StartedInput;
            if (input == null)
            {
                Error = "Could not find input. (4)";
                return;
            }

            // The flag is cleared in the finally block, so even a failed start cannot leave the
            // timer's checks skipped.
            isStartInProgress = true;

            try
            {
                // The file name is the time source's local time as yyyyMMdd-HHmmss followed by
                // "-bb-channel{Id}.mp4". Two starts within the same second on the same channel
                // give the same name.
                Path = new FileInfo(fileName: System.IO.Path.Combine(path1: BlackBoxDirectory.FullName,
                    path2: timeSource.Now().ToString(format: "yyyyMMdd-HHmmss") + $"-bb-channel{Id}.mp4"));
                // The encoder is given a function that returns the path, not the path string
                // itself. Any exception from the start is ignored, and transport keeps its
                // previous value.
                transport = await encoder.StartAsync(() => Path.FullName, input.GetMObject());
                IsStarted = true;
            }
            catch
            {
            }
            finally
            {
                isStartInProgress = false;
            }

            if (transport == null) return;

            // DiskFull is attached after every start, and StopAsync detaches it. Keeping these
            // paired stops a restart from adding a second handler.
            transport.DiskFull += Writer_DiskFull;
        }

        private async Task StopAsync()
        {
            // If nothing was ever started, this does nothing, because there is no transport to
            // stop.
            if (transport == null) return;
            transport.DiskFull -= Writer_DiskFull;
            await transport.StopAsync();
        }

        private void Watcher_LimitExceeded(object sender, EventArgs e)
        {
            // The handler is detached while a file is deleted, so a LimitExceeded raised during
            // that time does not run it again.
            watcher.LimitExceeded -= Watcher_LimitExceeded;

            try
            {
                var directory = new DirectoryInfo(path: System.IO.Path.Combine(BlackBoxDirectory.FullName));
                // Only the single oldest file by creation time is deleted per event. If the folder
                // is still over the limit, the next change event deletes another. Any error, such
                // as a file still in use, is ignored.
                var oldest = directory.GetFiles().OrderBy(f => f.CreationTimeUtc).FirstOrDefault();
                if (oldest != null) File.Delete(path: oldest.FullName); //Skipped when directory was empty
            }
            catch
            {
            }

            watcher.LimitExceeded += Watcher_LimitExceeded;
        }

        private void Writer_DiskFull(object sender, EventArgs e)
        {
            dialog.Show(
                          $"The drive {BlackBoxDirectory.Root} is full. Please remove some space to continue recording blackbox or switch to another drive.", "SoldeNia", MessageBoxButton.OK);

        }
    }
}
