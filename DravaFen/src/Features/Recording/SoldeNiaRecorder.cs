/*
 * Wraps a SoldeNiaWriter in a settings object whose properties each raise a change event, and
 * drives starting, stopping, splitting and still capture through it. The constructor re-raises the
 * writer's events as this class's own and keeps the writer's split time in step with
 * SplitTimeMinutes. StartAsync picks the first started preview input, checks the filename template
 * and directory, then passes the writer GetRecordingPath as a delegate rather than a fixed path.
 * That delegate returns either an explicit path stored by SetFilename or a path GetParsedPath
 * builds by expanding the directory and filename templates through the time and path parsing
 * services. Writer failures stop recording and then either report an error or start again,
 * depending on RestartOnFailure.
 */
using GalaSoft.MvvmLight.Messaging;
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Interfaces;
using SymeBex.DVR.Features.Encoding;
using DravaFen.API.Interfaces;
using SymeBex.Enums;
using SymeBex.Interfaces;
using SymeBex.Models;
using SymeBex.FenreRia;
using SymeBex.FenreRia.Interfaces;
using SymeBex.FenreRia.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Features.Recording
{
    /// <summary>
    /// Implements several recorder interfaces over one writer instance, so all of them share the
    /// same state, settings and events.
    /// </summary>
    public class SoldeNiaRecorder : IRecorder, IRecordingTimer, INexusRecorder, IIntegrityElementsRecorder
    {
        /// <summary>
        /// Minutes per file, used as the starting split time and forced as the split time whenever
        /// smart encoding is switched on.
        /// </summary>
        private const int DefaultSplitTime = 15;

        private readonly IEnumerable<IPreviewInput> inputs;
        private readonly IPathParsingService pathParsingService;
        private readonly IPathTimeParsingService pathTimeParsingService;
        private readonly SoldeNiaWriter writer;
        /// <summary>
        /// Set by Writer_RecordingFailed and cleared at each start attempt that gets as far as the
        /// writer; while set, GetStatus reports a failure instead of the state.
        /// </summary>
        private bool didPreviouslyFail = false;

        public event EventHandler<int> BitrateChanged;
        public event EventHandler<DirectoryInfo> DirectoryChanged;
        public event EventHandler<string> DirectoryTemplateChanged;
        public event EventHandler<string> EncoderChanged;
        public event EventHandler<string> Error;
        public event EventHandler<string> FileCompleted;
        public event EventHandler<string> FilenameTemplateChanged;
        public event EventHandler<string> FileSplit;
        public event EventHandler<string> FileStarted;
        public event EventHandler<double> FrameRateChanged;
        public event EventHandler<bool> IsEmbeddingAudioChanged;
        public event EventHandler<bool> IsRecordingChanged;
        public event EventHandler<bool> IsSmartEncodingChanged;
        public event EventHandler<string> PathTimeParsed;
        public event EventHandler<TimeSpan> RecordingDurationChanged;
        public event EventHandler RecordingStarted;
        public event EventHandler<RecordingStates> RecordingStateChanged;
        public event EventHandler RecordingStopped;
        public event EventHandler<bool> ReevaluateTagsOnSplitChanged;
        public event EventHandler<Size> ResolutionChanged;
        public event EventHandler<bool> RestartOnFailureChanged;
        public event EventHandler<int> SplitTimeMinutesChanged;

        /// <summary>
        /// Passed to the writer with "M" appended when smart encoding is off, so 1 becomes "1M".
        /// </summary>
        private int bitrate = 1;
        private DirectoryInfo directory;
        /// <summary>
        /// Placeholders are expanded by the parsing services in GetParsedPath, which reads this
        /// field directly rather than the property.
        /// </summary>
        private string directoryTemplate = @"${channelname}\${yyyy}\${MM}\${dd}";
        private string encoderValue;
        private string errorMessage = string.Empty;
        /// <summary>
        /// Full path stored by SetFilename; while it is non-empty GetRecordingPath returns it
        /// verbatim instead of a templated path. SetRecordingStopped clears it.
        /// </summary>
        private string filename = string.Empty;
        private string filenameTemplate = @"${HH}${mm}${ss}_${fff}";
        private double framerate;
        private bool isEmbeddingAudio = true;
        private bool isRecording = false;
        private bool isSmartEncoding = true;
        /// <summary>
        /// Read only in StartAsync, so changing it affects the next recording, not one already
        /// running.
        /// </summary>
        private bool isSplittingEnabled = true;
        /// <summary>
        /// Chooses which branch GetParsedPath takes each time it runs.
        /// </summary>
        private bool isTemplatingEnabled = true;
        /// <summary>
        /// Split time to restore when smart encoding is switched off; starts at the default because
        /// the initial smart encoding value raises no event.
        /// </summary>
        private int previousSplitTime = DefaultSplitTime;
        private TimeSpan recordingDuration;
        private RecordingStates recordingState;
        private bool reevaluateTagsOnSplit;
        private Size resolution;
        private bool restartOnFailure;
        private int splitTime = DefaultSplitTime;

        /// <summary>
        /// Choice lists for the UI; JsonIgnore keeps them, like the other read-only collections,
        /// out of serialized settings.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public IEnumerable<double> FrameRates { get; } = new[] { 0, 60, 59.94, 50, 30, 29.97, 25, 20, 15, 5 };

        [Newtonsoft.Json.JsonIgnore]
        public IEnumerable<Size> Resolutions { get; } = new[] { new Size(), new Size(3840, 2160), new Size(1920, 1080), new Size(1280, 720), new Size(720, 576), new Size(720, 480) };

        [GalaSoft.MvvmLight.Ioc.PreferredConstructor]
        public SoldeNiaRecorder(IEnumerable<IPreviewInput> inputs, IEnumerable<string> encoders, SoldeNiaWriter writer, IPathParsingService pathParsingService, IPathTimeParsingService pathTimeParsingService)
        {
            // Inputs, writer and encoders are required; the two parsing services are stored as
            // given.
            this.inputs = inputs ?? throw new ArgumentNullException(nameof(inputs));
            this.writer = writer ?? throw new ArgumentNullException(nameof(writer));
            this.pathParsingService = pathParsingService;
            this.pathTimeParsingService = pathTimeParsingService;
            Encoders = encoders ?? throw new ArgumentNullException(nameof(encoders));
            // Encoder is still null here, so this always runs: the last listed encoder is chosen,
            // or "mpeg4" when the list is empty.
            if (string.IsNullOrEmpty(Encoder))
            {
                var encoderList = Encoders.ToList();
                Encoder = encoderList.LastOrDefault() ?? "mpeg4";
            }

            // Toggling smart encoding saves and overrides the split time, then restores it. For
            // example with 30 minutes set, switching on stores 30 and sets 15; switching off sets
            // 30 again.
            IsSmartEncodingChanged += (_, e) =>
            {
                if (e)
                {
                    previousSplitTime = SplitTimeMinutes;
                    SplitTimeMinutes = DefaultSplitTime;
                }
                else
                {
                    SplitTimeMinutes = previousSplitTime;
                }
            };

            // Every split time change reaches the writer as a TimeSpan; the call after this
            // handler sets the starting value, which raised no change event.
            SplitTimeMinutesChanged += (_, e) =>
            {
                writer?.SetSplitTime(TimeSpan.FromMinutes(e));
            };
            writer?.SetSplitTime(TimeSpan.FromMinutes(SplitTimeMinutes));
            // Writer events are re-raised with this recorder as sender; disk-full and
            // transport-abort go to handlers that stop recording first.
            writer.RecordingDurationChanged += (_, e) => RecordingDuration = e;
            writer.DiskFull += (_, e) => Writer_DiskFull(this, e);
            writer.TransportAborted += (_, e) => Writer_RecordingFailed(this, e);
            writer.FileCompleted += (_, e) => FileCompleted?.Invoke(this, e);
            writer.FileSplit += (_, e) => FileSplit?.Invoke(this, e);
            writer.FileStarted += (_, e) => FileStarted?.Invoke(this, e);
        }

        /// <summary>
        /// Like the other settings below, the setter returns early on an equal value, so change
        /// events fire only on an actual change.
        /// </summary>
        public int Bitrate
        {
            get { return bitrate; }
            set
            {
                if (bitrate == value)
                {
                    return;
                }

                bitrate = value;
                BitrateChanged?.Invoke(this, bitrate);
            }
        }

        /// <summary>
        /// DirectoryInfo has no value equality, so a new instance for the same folder still counts
        /// as a change and raises DirectoryChanged.
        /// </summary>
        public DirectoryInfo Directory
        {
            get { return directory; }
            set
            {
                if (directory == value)
                {
                    return;
                }

                directory = value;
                DirectoryChanged?.Invoke(this, value);
            }
        }

        public string DirectoryTemplate
        {
            get { return directoryTemplate; }
            set
            {
                if (directoryTemplate == value)
                {
                    return;
                }

                directoryTemplate = value;
                DirectoryTemplateChanged?.Invoke(this, value);
            }
        }

        public string Encoder
        {
            get { return encoderValue; }
            set
            {
                if (encoderValue == value)
                {
                    return;
                }

                encoderValue = value;
                EncoderChanged?.Invoke(this, value);
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public IEnumerable<string> Encoders { get; }

        public string FilenameTemplate
        {
            get { return filenameTemplate; }
            set
            {
                if (filenameTemplate == value)
                {
                    return;
                }

                filenameTemplate = value;
                FilenameTemplateChanged?.Invoke(this, value);
            }
        }

        public double FrameRate
        {
            get { return framerate; }
            set
            {
                if (framerate == value)
                {
                    return;
                }

                framerate = value;
                FrameRateChanged?.Invoke(this, value);
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public IEnumerable<IPreviewInput> Inputs => inputs;

        public bool IsEmbeddingAudio
        {
            get { return isEmbeddingAudio; }
            set
            {
                if (isEmbeddingAudio == value)
                {
                    return;
                }

                isEmbeddingAudio = value;
                IsEmbeddingAudioChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Private because it is derived only from RecordingState.
        /// </summary>
        public bool IsRecording
        {
            get { return isRecording; }
            private set
            {
                if (isRecording == value)
                {
                    return;
                }

                isRecording = value;
                IsRecordingChanged?.Invoke(this, value);
            }
        }

        public bool IsSmartEncoding
        {
            get { return isSmartEncoding; }
            set
            {
                if (isSmartEncoding == value)
                {
                    return;
                }

                isSmartEncoding = value;
                IsSmartEncodingChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Reports the writer's current output path, or an empty string when there is no writer.
        /// </summary>
        public string Path => writer?.Path ?? string.Empty;

        public IPathParsingService PathParsingService => pathParsingService;

        /// <summary>
        /// Null when no directory has been chosen.
        /// </summary>
        public string ProjectPath => Directory?.FullName;

        /// <summary>
        /// Fed from the writer's RecordingDurationChanged event wired in the constructor.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] public TimeSpan RecordingDuration
        {
            get => recordingDuration;
            private set
            {
                if (recordingDuration == value) return;

                recordingDuration = value;
                RecordingDurationChanged?.Invoke(this, value);
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public RecordingStates RecordingState
        {
            get
            {
                return recordingState;
            }
            private set
            {
                if (recordingState == value)
                {
                    return;
                }

                recordingState = value;
                // IsRecording is updated before RecordingStateChanged fires, so handlers of either
                // event see matching values; ChangingState counts as not recording.
                IsRecording = value == RecordingStates.Recording;
                RecordingStateChanged?.Invoke(this, value);
            }
        }

        public bool ReevaluateTagsOnSplit
        {
            get { return reevaluateTagsOnSplit; }
            set
            {
                if (reevaluateTagsOnSplit == value)
                {
                    return;
                }

                reevaluateTagsOnSplit = value;
                ReevaluateTagsOnSplitChanged?.Invoke(this, value);
            }
        }

        public Size Resolution
        {
            get { return resolution; }
            set
            {
                if (resolution == value)
                {
                    return;
                }

                resolution = value;
                ResolutionChanged?.Invoke(this, value);
            }
        }

        public bool RestartOnFailure
        {
            get { return restartOnFailure; }
            set
            {
                if (restartOnFailure == value)
                {
                    return;
                }

                restartOnFailure = value;
                RestartOnFailureChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Changes are forwarded to the writer by the constructor's handler, so they apply to a
        /// running recording as well.
        /// </summary>
        public int SplitTimeMinutes
        {
            get
            {
                return splitTime;
            }
            set
            {
                if (splitTime == value)
                {
                    return;
                }

                splitTime = value;
                SplitTimeMinutesChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// With no directory, StartAsync raises an error and does not start.
        /// </summary>
        public void ClearDirectory()
        {
            Directory = null;
        }

        /// <summary>
        /// Only consulted by the next StartAsync, which then calls DisableSplitting on the writer.
        /// </summary>
        public void DisableSplitting()
        {
            isSplittingEnabled = false;
        }

        public void DisableTemplating()
        {
            isTemplatingEnabled = false;
        }

        public void EnableSplitting()
        {
            isSplittingEnabled = true;
        }

        public void EnableTemplating()
        {
            isTemplatingEnabled = true;
        }

        /// <summary>
        /// Returns the raw template, not the expanded path.
        /// </summary>
        public string GetFilename()
        {
            return FilenameTemplate;
        }

        /// <summary>
        /// A recorded failure takes precedence over the state until the next start clears it.
        /// </summary>
        public string GetStatus()
        {
            if (didPreviouslyFail)
            {
                return $"Failed\n{errorMessage}";
            }
        
            return RecordingState switch
            {
                RecordingStates.Recording => "Recording",
                RecordingStates.Stopped => "Stopped",
                RecordingStates.ChangingState => "Changing State",
                _ => "Unknown",
            };
        }

        /// <summary>
        /// Null is ignored. Directory is assigned before the creation attempt, so it keeps the new
        /// value even when creation fails and Error is raised.
        /// </summary>
        public void SetDirectory(DirectoryInfo directory)
        {
            if (directory == null) return;

            Directory = directory;
            if (!Directory.Exists)
            {
                try
                {
                    Directory.Create();
                }
                catch (Exception)
                {
                    Error?.Invoke(this, $"Failed to create directory {Directory.FullName}. If {Directory.Root} is a mapped drive, please use the UNC path instead.");
                    return;
                }
            }

            // While recording, the writer gets a new path delegate so later files use the new
            // directory.
            if (IsRecording) { writer.SetPath(() => GetParsedPath()); }
        }

        /// <summary>
        /// Stores the full path so GetRecordingPath uses it untemplated; while recording, the
        /// writer's path is replaced only when the parent directory did not exist and had to be
        /// created.
        /// </summary>
        public void SetFilename(string fileName)
        {
            var file = new FileInfo(fileName);
            Directory = file.Directory;
            filename = fileName;
            if (IsRecording)
            {
                if (!Directory.Exists)
                {
                    Directory.Create();
                    writer.SetPath(() => fileName);
                }
            }
        }
        /// <summary>
        /// Stores the file name, extension included, as FilenameTemplate instead, so the path still
        /// goes through templating. For "C:\rec\clip.mp4", Directory becomes C:\rec and the
        /// template "clip.mp4", to which GetParsedPath adds no second ".mp4".
        /// </summary>
        public void SetFilenameIE(string fileName)
        {
            var file = new FileInfo(fileName);
            Directory = file.Directory;
            FilenameTemplate = file.Name;
            if (IsRecording)
            {
                if (!Directory.Exists)
                {
                    Directory.Create();
                    writer.SetPath(() => fileName);
                }
            }
        }

        /// <summary>
        /// Only the file name part is kept when there is an extension, and Replace removes every
        /// occurrence of it: "x\take.mov" gives "take", "a.mov.mov" gives "a". Without an extension
        /// the prefix is kept as given.
        /// </summary>
        public void SetPrefix(string prefix)
        {
            var file = new FileInfo(prefix);
            if (!string.IsNullOrEmpty(file.Extension))
            {
                FilenameTemplate = file.Name.Replace(file.Extension, string.Empty);
            }
            else
            {
                FilenameTemplate = prefix;
            }

            if (IsRecording)
            {
                writer.SetPath(() => GetParsedPath());
            }
        }

        public void Split(string name)
        {
            writer?.Split(name);
        }

        public void Split()
        {
            writer?.Split();
        }

        /// <summary>
        /// Takes the first input reporting started; when none has and at least one has not reported
        /// yet, polls up to 7 times at 250 ms, about 1.75 seconds. If every input reports false
        /// there is no wait.
        /// </summary>
        public async Task StartAsync()
        {
            var input = Inputs.FirstOrDefault(i => i.IsStarted.GetValueOrDefault());
            if (Inputs.Any(i => !i.IsStarted.HasValue) && input == null)
            {
                var attempts = 0;
                while ((input = Inputs.FirstOrDefault(i => i.IsStarted.GetValueOrDefault())) == null && attempts < 7)
                {
                    await Task.Delay(250);
                    attempts++;
                }
            }
            if (input == null)
            {
                throw new NullReferenceException(nameof(input));
            }
            // A mixed input is recorded from its combined object when audio is embedded, or from
            // its video-only input otherwise; this is the source that the writer receives.
            var source = input.GetMObject();
            // A mixed input is recorded from its combined object when audio is embedded, or from
            // its video-only input otherwise.
            if (input is MixedInput mixedInput)
            {
                if (IsEmbeddingAudio)
                {
                    source = mixedInput.GetMObject();
                }
                else
                {
                    source = mixedInput.GetVideoInput();
                }
            }

            // These checks return before the state changes, so a rejected start raises only Error.
            if (string.IsNullOrEmpty(FilenameTemplate))
            {
                Error?.Invoke(this, "You must enter a filename before recording video");
                return;
            }

            if (Directory == null)
            {
                Error?.Invoke(this, "Please select a directory before recording video");
                return;
            }

            // ChangingState is entered before the directory work; every failure below goes back to
            // Stopped through SetRecordingStopped.
            RecordingState = RecordingStates.ChangingState;
            if (!System.IO.Directory.Exists(Directory.FullName))
            {
                // Attempt to create it.
                try
                {
                    System.IO.Directory.CreateDirectory(Directory.FullName);
                }
                catch
                {
                    SetRecordingStopped();
                    Error?.Invoke(this, "ErrorCode:0002 The directory " + Directory.FullName + " doesn't exist and couldn't be created. Does the drive exist and do you have permission to create the folder?");
                    return;
                }

            }
            // A directory that still does not exist after creation stops without raising Error.
            if (!System.IO.Directory.Exists(Directory.FullName))
            {
                SetRecordingStopped();
                return;
            }

            try
            {
                // Cleared before the writer starts, so a restart after a failure makes GetStatus
                // report the state again.
                didPreviouslyFail = false;
                // With smart encoding only the path delegate and source go to the writer;
                // otherwise encoder, bitrate string such as "3M", resolution and frame rate are
                // passed too.
                if (IsSmartEncoding)
                {
                    await writer.StartAsync(GetRecordingPath, source);
                }
                else
                {
                    await writer.StartAsync(GetRecordingPath, source, Encoder, Bitrate + "M", Resolution, FrameRate, string.Empty);
                }
            }
            catch
            {
                SetRecordingStopped();
                Error?.Invoke(this, "Recording failed to start.");
                return;
            }
            // Settings are handed to the writer only after it has started successfully.
            writer.ReevaluateTagsOnSplit = ReevaluateTagsOnSplit;
            if (!isSplittingEnabled)
            {
                writer.DisableSplitting();
            }
            RecordingState = RecordingStates.Recording;
            RecordingStarted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// When already recording this only applies SetFilename.
        /// </summary>
        public async Task StartAsync(string filename)
        {
            SetFilename(filename);
            if (IsRecording == false)
            {
                await StartAsync();
            }
        }

        /// <summary>
        /// The filename template loses its extension as in SetPrefix. The combined directory below
        /// joins the unexpanded template, and is created and given to the writer only while
        /// recording.
        /// </summary>
        public async Task StartAsync(string baseDirectory, string directoryTemplate, string filenameTemplate)
        {
            var file = new FileInfo(filenameTemplate);
            Directory = new DirectoryInfo(baseDirectory);
            DirectoryTemplate = directoryTemplate;
            if (!string.IsNullOrEmpty(file.Extension))
            {
                FilenameTemplate = file.Name.Replace(file.Extension, string.Empty);
            }
            else
            {
                FilenameTemplate = filenameTemplate;
            }

            var directory = new DirectoryInfo(System.IO.Path.Combine(baseDirectory, directoryTemplate));
            if (IsRecording && !directory.Exists)
            {
                directory.Create();
                writer.SetPath(() => GetParsedPath());
            }

            if (IsRecording == false)
            {
                await StartAsync();
            }
        }

        /// <summary>
        /// Only a Recording state is moved to ChangingState, so stopping from Stopped leaves it
        /// unchanged until the writer has stopped.
        /// </summary>
        public async Task StopAsync()
        {
            if (RecordingState == RecordingStates.Recording)
            {
                RecordingState = RecordingStates.ChangingState;
            }

            if (writer == null)
            {
                return;
            }

            await writer.StopAsync();
            // Stopped and RecordingStopped follow the writer's StopAsync, and a writer exception
            // skips both.
            SetRecordingStopped();
            RecordingStopped?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the path of the first file completed after the stop is requested, or an empty
        /// string when none arrives within 5 seconds of StopAsync finishing.
        /// </summary>
        public async Task<string> StopRecordingAsync()
        {
            var tcs = new TaskCompletionSource<string>();
            EventHandler<string> onFileCompleted = null;

            // The handler removes itself so it fires once; TrySetResult lets whichever of
            // completion or timeout comes first set the result.
            onFileCompleted = (sender, filePath) =>
            {
                FileCompleted -= onFileCompleted;
                tcs.TrySetResult(filePath);
            };

            FileCompleted += onFileCompleted;

            await StopAsync();

            _ = Task.Run(async () =>
            {
                await Task.Delay(5000);
                tcs.TrySetResult(string.Empty);
                FileCompleted -= onFileCompleted;
            });

            return await tcs.Task;
        }

        /// <summary>
        /// Grabs the current frame of the first started input without waiting, unlike StartAsync,
        /// and encodes it as PNG bytes.
        /// </summary>
        public byte[] TakeStill()
        {
            var input = Inputs.FirstOrDefault(i => i.IsStarted.GetValueOrDefault());
            if (input == null)
            {
                throw new NullReferenceException(nameof(input));
            }

            MPLATFORMLib.MFrame frame;
            input.GetMObject().ObjectFrameGet(out frame, string.Empty);
            frame.FrameVideoGetHbitmap(out var hBitmap);
            using var bitmap = System.Drawing.Image.FromHbitmap(new IntPtr(hBitmap));
            using var ms = new MemoryStream();
            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);

            var bytes = ms.ToArray();
            // The frame is released only after its bitmap has been copied into the stream.
            frame.FrameRelease();
            System.Runtime.InteropServices.Marshal.ReleaseComObject(frame);
            return bytes;
        }

        /// <summary>
        /// Returns the output path, or null after raising Error when the templated directory cannot
        /// be created.
        /// </summary>
        private string GetParsedPath()
        {
            var path = string.Empty;
            var directoryPath = string.Empty;
            if (isTemplatingEnabled)
            {
                var baseDirectory = Directory.FullName;
                var fileName = FilenameTemplate;
                if (!fileName.EndsWith(".mp4"))
                {
                    fileName += ".mp4";
                }
                // Slashes are trimmed so Path.Combine treats both parts as relative to the base
                // directory instead of as rooted paths.
                path = System.IO.Path.Combine(baseDirectory, directoryTemplate.Trim('/', '\\'), fileName.Trim('/', '\\'));
                // Time placeholders are expanded first and PathTimeParsed sees that result; the
                // path service expands the rest afterwards.
                path = pathTimeParsingService.ParseTime(path);
                PathTimeParsed?.Invoke(this, path);
                path = pathParsingService.Parse(path);
                directoryPath = System.IO.Path.GetDirectoryName(path);
                if (!System.IO.Directory.Exists(directoryPath))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(directoryPath);
                    }
                    catch
                    {
                        Error?.Invoke(this, "ErrorCode:0002 The directory " + directoryPath + " doesn't exist and couldn't be created. Does the drive exist and do you have permission to create the folder?");
                        return null;
                    }
                }
            }
            else
            {
                // Without templating, the explicit filename field is joined to Directory with no
                // parsing and no ".mp4" added.
                path = System.IO.Path.Combine(Directory.FullName, filename);
                directoryPath = Directory.FullName;
            }


            // An existing file is never overwritten: "clip.mp4" becomes "clip_" plus a 17-digit
            // timestamp and ".mp4", and the check repeats on the new name.
            while (System.IO.File.Exists(path))
            {
                path = System.IO.Path.Combine(directoryPath, $"{System.IO.Path.GetFileNameWithoutExtension(path)}_{DateTime.Now:yyyyMMddHHmmssfff}.mp4");
            }

            return path;
        }

        /// <summary>
        /// Clearing filename makes the next start fall back to the templated path.
        /// </summary>
        private void SetRecordingStopped()
        {
            RecordingState = RecordingStates.Stopped;
            filename = string.Empty;
        }

        /// <summary>
        /// Async void, so callers do not wait for it; recording is stopped before Error names the
        /// full drive.
        /// </summary>
        private async void Writer_DiskFull(object sender, EventArgs e)
        {
            await StopAsync();
            Error?.Invoke(this, $"The drive {Directory.Root} is full. Please clear up space or switch to another drive.");
        }

        /// <summary>
        /// Records the failure for GetStatus and the Windows event log, then stops the writer
        /// before deciding whether to restart.
        /// </summary>
        private async void Writer_RecordingFailed(object sender, string e)
        {
            didPreviouslyFail = true;
            errorMessage = e;
            System.Diagnostics.EventLog.WriteEntry("SoldeNiaRecorder:Writer_RecordingFailed", $"Message: {e}\nPath: {Path}\n", System.Diagnostics.EventLogEntryType.Error);
            await StopAsync();
            if (!RestartOnFailure)
            {
                var failedFilename = "Unknown";
                try
                {
                    // GetParsedPath can create directories and can return null, which leaves an
                    // empty name in the message; "Unknown" remains only when it throws.
                    failedFilename = GetParsedPath();
                }
                catch (Exception templateException)
                {
                    System.Diagnostics.EventLog.WriteEntry("SoldeNiaRecorder", $"Failed to get parsed path.\n{templateException}", System.Diagnostics.EventLogEntryType.Error);
                }
                Error?.Invoke(this, "The recording failed for " + failedFilename + "\n" + e);
            }
            else
            {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                // The restart is not awaited; StartAsync clears didPreviouslyFail once it reaches
                // the writer.
                StartAsync();
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
            }
        }

        /// <summary>
        /// Passed to the writer as the path delegate; an explicit filename wins over templating.
        /// </summary>
        private string GetRecordingPath()
        {
            if (string.IsNullOrEmpty(filename))
            {
                return GetParsedPath();
            }

            return filename;
        }
    }
}
