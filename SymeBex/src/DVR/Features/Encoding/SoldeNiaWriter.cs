/*
 * Records an IMObject source to files through an MWriterClass COM writer, and serves as recording
 * timer, encoder and transport. StartAsync chooses codec, scaling and bitrate, builds the writer's
 * property string, names the output through a path factory, starts the writer and waits for its
 * start event before returning itself. A timer calls Split at each interval to give the writer a
 * new name. The writer's event handler raises start, split and completion events, renames split
 * files using splitNumber, and turns error codes into a stop, a restart or a log entry.
 * RecordingStatsService events pass on the duration and stop the writer on buffer overflow or a
 * stalled file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using MPLATFORMLib;
using SymeBex.DVR.Helpers;
using SymeBex.DVR.Models;
using SymeBex.DVR.Services;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Helpers;
using SymeBex.FenreRia.Services;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;
using Exception = System.Exception;
using InvalidComObjectException = System.Runtime.InteropServices.InvalidComObjectException;
using Timer = System.Timers.Timer;

namespace SymeBex.DVR.Features.Encoding;

public class SoldeNiaWriter : SymeBex.Interfaces.IRecordingTimer, SymeBex.DVR.Models.IEncoder, SymeBex.DVR.Models.ITransport
{
    /// <summary>
    /// Container format written into the writer's property string on every start.
    /// </summary>
    private readonly string format;
    /// <summary>
    /// Protocol used by the two-argument StartAsync; Transwrap replaces it with an empty string.
    /// </summary>
    private readonly string protocol;
    private readonly RecordingStatsService recordingStats;
    private readonly VideoScalingService scalingService;
    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread pool thread, so Split can run while other
    /// writer calls are in progress.
    /// </summary>
    private readonly Timer splitTimer;
    private readonly MWriterClass writer;
    private string appName;

    /// <summary>
    /// Cache of the writer's codec names; an empty list means "not queried yet", so a writer that
    /// reports no codecs is queried again on every call.
    /// </summary>
    private IEnumerable<string> codecs;
    /// <summary>
    /// Completed by the writer's start or switch event and then replaced, so each StartAsync waits
    /// on the one pending when it starts the writer.
    /// </summary>
    private TaskCompletionSource encodingStarted;

    /// <summary>
    /// Unscaled source from the two-argument StartAsync, reused by RestartAsync and read for its
    /// state on error 0x80004005.
    /// </summary>
    private IMObject input;

    /// <summary>
    /// Name factory kept so Split can ask for a fresh name when ReevaluateTagsOnSplit is set.
    /// </summary>
    private Func<string> path;
    /// <summary>
    /// Property string built by the seven-argument StartAsync and sent with the name in SetPath;
    /// null before the first start.
    /// </summary>
    private string props;

    private TimeSpan recordingDuration;
    /// <summary>
    /// Scaled source made by the scaling service; StopAsync closes it after the writer.
    /// </summary>
    private IMObject scaledInput;
    /// <summary>
    /// Set to 0 when the writer starts and incremented by every Split and StopAsync; the file-close
    /// handler derives the expected file suffix from it.
    /// </summary>
    private int splitNumber;

    /// <summary>
    /// Splitting is on until the owner turns it off; the split timer starts at the program's default
    /// of 15 minutes until SetSplitTime sets another.
    /// </summary>
    public SoldeNiaWriter(string format, string protocol, string appName, VideoScalingService scalingService,
        MWriterClass writer, RecordingStatsService recordingStats)
    {
        this.format = format;
        this.protocol = protocol;
        this.appName = appName;
        this.scalingService = scalingService;
        this.writer = writer;
        this.recordingStats = recordingStats;

        codecs = new List<string>();
        encodingStarted = new TaskCompletionSource();

        // 15 minutes is 900,000 ms; SetSplitTime can change it, and the timer runs only once
        // StartAsync starts it.
        splitTimer = new Timer(TimeSpan.FromMinutes(15).TotalMilliseconds);
        splitTimer.Elapsed += SplitTimer_Elapsed;

        // Writer events drive the start and split notifications, file renaming and error recovery
        // in the handler below.
        writer.OnEventSafe += SoldeNiaMultiTransportWriter_OnEventSafe;

        // Two of these three handlers stop the writer; the third only relays the duration.
        recordingStats.BufferExceeded += RecordingStats_BufferExceeded;
        recordingStats.RecordingDurationChanged += RecordingStats_RecordingDurationChanged;
        recordingStats.RecordingError += RecordingStats_RecordingError;
    }

    public event EventHandler DiskFull;
    public event EventHandler<string> FileCompleted;
    public event EventHandler<string> FileSplit;
    public event EventHandler<string> FileStarted;
    public event EventHandler<TimeSpan> RecordingDurationChanged;
    public event EventHandler<string> TransportAborted;

    public string Codec { get; private set; }

    public bool ForceScaling { get; set; }
    public bool IsSplittingEnabled { get; set; } = true;
    public string Path { get; private set; }

    /// <summary>
    /// RecordingDurationChanged fires only when the value actually changes.
    /// </summary>
    public TimeSpan RecordingDuration
    {
        get => recordingDuration;
        private set
        {
            if (value == recordingDuration)
                return;

            recordingDuration = value;

            RecordingDurationChanged?.Invoke(this, value);
        }
    }

    /// <summary>
    /// When set, each timed Split asks the path factory for a new name instead of passing an empty
    /// one.
    /// </summary>
    public bool ReevaluateTagsOnSplit { get; set; }
    /// <summary>
    /// Transwrap forces the packets codec and an empty protocol, and skips the forced 720x480
    /// scaling.
    /// </summary>
    public bool Transwrap { get; set; }
    public bool UseGPU { get; set; }

    #region Static Methods

    /// <summary>
    /// Uses a new writer instance, so codecs can be listed before any recording exists.
    /// </summary>
    public static IEnumerable<string> GetCodecs()
    {
        return GetCodecs(new MWriterClass());
    }

    #endregion

    /// <summary>
    /// Selects the Auto Select format, then for each video codec index reads its name and selects
    /// it, collecting names in index order. A COMException from the first two calls gives an empty
    /// list; errors inside the loop are not caught here.
    /// </summary>
    public static IEnumerable<string> GetCodecs(MWriterClass writer)
    {
        var codecs = new List<string>();

        int count;

        try
        {
            writer.ConfigSet("format", "Auto Select", out var _);
            writer.ConfigGetCount("format::video", out count);
        }
        catch (COMException)
        {
            return codecs;
        }

        for (var i = 0; i < count; i++)
        {
            string codec = default;

            writer.ConfigGetByIndex("format::video", i, ref codec);
            writer.ConfigSet("format::video", codec, out var _);

            codecs.Add(codec);
        }

        return codecs;
    }

    /// <summary>
    /// Maps available codecs to the short codec names StartAsync uses, in the order n265, n264,
    /// mpeg4, leaving out lossless NVEnc H.264. The body runs lazily, so a new writer is queried
    /// each time the result is enumerated.
    /// </summary>
    public static IEnumerable<string> GetFilteredCodecs()
    {
        var codecs = GetCodecs();

        if (codecs.Any(c => c.Contains("NVEnc H.265")))
            yield return "n265";

        if (codecs.Any(c =>
                c.Contains("NVEnc H.264") &&
                !c.Contains("Lossless")))
            yield return "n264";

        if (codecs.Any(c => c.Contains("MPEG-4")))
            yield return "mpeg4";
    }

    /// <summary>
    /// Only the timer is affected; Split can still be called directly.
    /// </summary>
    public void DisableSplitting()
    {
        splitTimer.Enabled = false;
    }

    public void EnableSplitting()
    {
        splitTimer.Enabled = true;
    }

    public eMState GetState()
    {
        eMState state;

        writer.ObjectStateGet(out state);

        return state;
    }

    /// <summary>
    /// Calls the factory once now and names the writer with the current props. A COMException is
    /// logged as a warning and otherwise ignored, so Path may not match the writer's actual name.
    /// </summary>
    public void SetPath(Func<string> path)
    {
        this.path = path;
        Path = path();

        try
        {
            writer.WriterNameSet(Path, props);
        }
        catch (COMException ex)
        {
            EventLog.WriteEntry(nameof(SoldeNiaWriter), $"SetPath failed: {ex}", EventLogEntryType.Warning);
        }
    }

    /// <summary>
    /// E.g. 5 minutes gives 300,000 ms; System.Timers.Timer throws ArgumentException for an
    /// interval of zero or less.
    /// </summary>
    public void SetSplitTime(TimeSpan splitTime)
    {
        splitTimer.Interval = splitTime.TotalMilliseconds;
    }

    /// <summary>
    /// Without tag re-evaluation the writer gets an empty name; otherwise the factory is called
    /// again and Path updated before the split.
    /// </summary>
    public void Split()
    {
        if (!ReevaluateTagsOnSplit)
        {
            Split(string.Empty);
        }
        else
        {
            Path = path();
            Split(Path);
        }
    }

    /// <summary>
    /// The count goes up before the writer call, even if that call fails, and the writer gets empty
    /// props, unlike SetPath.
    /// </summary>
    public void Split(string path)
    {
        splitNumber++;

        try
        {
            writer.WriterNameSet(path, string.Empty);
        }
        catch (COMException ex)
        {
            EventLog.WriteEntry(nameof(SoldeNiaWriter), $"Split failed: {ex}", EventLogEntryType.Warning);
        }
    }

    /// <summary>
    /// Chooses settings, then delegates to the seven-argument overload. Forced scaling without
    /// Transwrap makes a 720x480, 29.97 fps source and keeps mpeg4. Otherwise a GPU request or a
    /// source at least 1920 wide picks the best GPU codec available, e.g. 1920x1080 with NVEnc
    /// H.265 listed gives n265. Transwrap overrides everything with packets.
    /// </summary>
    public async Task<ITransport> StartAsync(Func<string> path, IMObject input)
    {
        this.input = input;

        var codec = "mpeg4";

        if (ForceScaling && !Transwrap)
        {
            scaledInput = scalingService.GetScaledSource(input, new Size(720, 480), 29.97);
            input = scaledInput;
        }

        try
        {
            // A source that can't report its resolution throws NotImplementedException, which
            // leaves mpeg4 in place.
            if (!ForceScaling && !Transwrap && (UseGPU || input.GetResolution().Width >= 1920)) codec = GetDefaultCodec();
        }
        catch (NotImplementedException)
        {
        }

        var proto = protocol;

        if (Transwrap)
        {
            codec = "packets";
            proto = string.Empty;
        }

        // Bitrate comes from the possibly scaled input and the final codec.
        var bitrate = GetBitrate(input, codec);

        // Default size and zero fps tell the overload not to scale again.
        return await StartAsync(path, input, codec, bitrate, default(Size), 0, proto);
    }

    public async Task<ITransport> StartAsync(Func<string> path, IMObject input,
        string codec, string bitrate, Size resolution, double fps, string protocol)
    {
        // Size and fps together make one scaled source; either alone scales only that property;
        // neither leaves the input as it is.
        if (resolution != default(Size) && fps != 0.0)
        {
            scaledInput = scalingService.GetScaledSource(input, resolution, fps);
            input = scaledInput;
        }
        else if (resolution != default(Size))
        {
            scaledInput = scalingService.GetScaledSource(input, resolution);
            input = scaledInput;
        }
        else if (fps != 0.0)
        {
            scaledInput = scalingService.GetScaledSource(input, fps);
            input = scaledInput;
        }

        // Example: format mp4, protocol rtmp, codec n264 and bitrate 8M give format='mp4'
        // protocol='rtmp' video::codec='n264' video::b='8M'.
        props = $"format='{format}' protocol='{protocol}' video::codec='{codec}' video::b='{bitrate}'";

        // Must come after props is built, because SetPath sends props with the name.
        SetPath(path);

        // Waits for the "start" or "switch" event, which completes encodingStarted, so the
        // returned transport is actually encoding. The source is taken before the writer starts,
        // because the event replaces it with a fresh one; the wait is skipped if that event has
        // already arrived.
        await Task.Run(async () =>
        {
            // Reset before the writer starts so the first split counts from 1.
            splitNumber = 0;
            var started = encodingStarted.Task;

            writer.ObjectStart(input);

            if (!started.IsCompleted)
                await started;
        });

        // Starts only after the writer has reported start, so the first split comes one full
        // interval after recording begins.
        if (IsSplittingEnabled)
            splitTimer.Start();

        Codec = codec;

        return this;
    }

    /// <summary>
    /// Increments splitNumber as Split does, so a file closed by this stop gets the same suffix
    /// handling. It stops the timer, then closes the writer and any scaled source on thread pool
    /// threads.
    /// </summary>
    public async Task StopAsync()
    {
        splitNumber++;

        splitTimer.Stop();

        await Task.Run(() => writer.ObjectClose());

        if (scaledInput != null)
            await Task.Run(() => scaledInput.ObjectClose());
    }

    /// <summary>
    /// Falls back to 640x480 when the source can't report its resolution; the helper's result gets
    /// an M suffix, e.g. 8 becomes "8M".
    /// </summary>
    private string GetBitrate(IMObject input, string codec)
    {
        var resolution = new Size(640, 480);

        try
        {
            resolution = input.GetResolution();
        }
        catch (NotImplementedException)
        {
        }

        return SymeBex.DVR.Helpers.Encoding.GetBitrate(resolution, codec) + "M";
    }

    private IEnumerable<string> GetCodecsPrivate()
    {
        if (!codecs.Any())
            codecs = GetCodecs(writer);

        return codecs;
    }

    /// <summary>
    /// Prefers NVEnc H.265, then any NVEnc H.264 including lossless, unlike GetFilteredCodecs, then
    /// mpeg4.
    /// </summary>
    private string GetDefaultCodec()
    {
        var codecs = GetCodecsPrivate();

        if (codecs.Any(e => e.Contains("NVEnc H.265")))
            return "n265";

        if (codecs.Any(e => e.Contains("NVEnc H.264")))
            return "n264";

        return "mpeg4";
    }

    /// <summary>
    /// Listeners get the abort message before the writer is stopped.
    /// </summary>
    private async void RecordingStats_BufferExceeded(object sender, EventArgs e)
    {
        TransportAborted?.Invoke(this,
            "ErrorCode:0005 Buffer exceeded, recording stopped.\nEither the transfer speed of the drive you are attempting to record to is too low or you have exceeded the resource capabilities of the computer.\nPlease lower bitrate or reduce the number of simultaneous recordings.\nIf you require assistance please contact support@vendor.example");

        await StopAsync();
    }

    private void RecordingStats_RecordingDurationChanged(object sender, TimeSpan e)
    {
        RecordingDuration = e;
    }

    /// <summary>
    /// The current Path is reported as completed before stopping, so listeners still get the
    /// partial file.
    /// </summary>
    private async void RecordingStats_RecordingError(object sender, EventArgs e)
    {
        TransportAborted?.Invoke(this, "The file isn't getting any bigger. Please try again.");
        FileCompleted?.Invoke(this, Path);
        await StopAsync();
    }

    /// <summary>
    /// Restarts with the stored factory and original input, so codec, scaling and bitrate are
    /// chosen again from the current settings.
    /// </summary>
    private async Task RestartAsync()
    {
        await StopAsync();
        await StartAsync();
    }

    private void SplitTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        Split();
    }

    private Task StartAsync()
    {
        return StartAsync(path, input);
    }

    /// <summary>
    /// Handles every writer event in two passes: start, switch and file-close bookkeeping first,
    /// then one chain that reacts to disk-full, known error codes in the parameter and other error
    /// events, or logs anything else. A file-close event therefore also goes through that chain.
    /// </summary>
    private async void SoldeNiaMultiTransportWriter_OnEventSafe(string bsChannelID, string bsEventName, string bsEventParam,
        object pEventObject)
    {
        // Only the final information log uses header.
        var header = bsEventName?.Contains("error") == true ? "Error" : "Information";
        var file = bsEventParam;
        if (bsEventName == "start" || bsEventName == "switch")
        {
            // Releases the wait in StartAsync, then replaces the source so the next start waits
            // for its own event.
            encodingStarted.SetResult();
            encodingStarted = new TaskCompletionSource();

            if (bsEventName == "switch")
                FileSplit?.Invoke(this, file);
            else if (bsEventName == "start") FileStarted?.Invoke(this, file);
        }

        if (bsEventName == "file-close")
        {
            // Only .mp4 names with an underscore and four digits are treated as split files, e.g.
            // "rec_0003.mp4"; others are reported unchanged.
            var match = Regex.Match(file, @"(_\d{4})\.mp4");
            if (!match.Success)
            {
                FileCompleted?.Invoke(this, file);
                return;
            }

            // Example: after two splits splitNumber is 2, so previewSplitNumber is 1 and the
            // doubled suffix is 0002; "rec_0002.mp4" is renamed to "rec_0001.mp4".
            var previewSplitNumber = (splitNumber - 1); // used for equalization
            var doubledSplitSuffix = (previewSplitNumber * 2).ToString("D4");


            if (file.EndsWith("_" + doubledSplitSuffix + ".mp4"))
            {
                file = file.Replace("_" + doubledSplitSuffix + ".mp4", $"_{previewSplitNumber:D4}.mp4");
                try
                {
                    System.IO.File.Move(bsEventParam, file);
                }
                catch
                {
                    EventLog.WriteEntry(appName + ":" + nameof(SoldeNiaWriter) + ":" + "file-close",
                        "Failed to rename the file from " + bsEventParam + " to " + file,
                        EventLogEntryType.Error);
                    return;
                }

                FileCompleted?.Invoke(this, file);
                return;
            }

            // Otherwise the suffix is stripped, e.g. "rec_0003.mp4" becomes "rec.mp4"; if that
            // name already exists the file keeps its suffixed name.
            var tempPath = file.Replace(match.Groups[1].Value, string.Empty);
            if (System.IO.File.Exists(tempPath))
            {
                FileCompleted?.Invoke(this, file);
                return;
            }

            try
            {
                // The move uses the writer's original name from bsEventParam.
                System.IO.File.Move(bsEventParam, tempPath);
                file = tempPath;

                FileCompleted?.Invoke(this, file);
            }
            catch
            {
                // A failed rename is only logged; FileCompleted is not raised for this file.
                EventLog.WriteEntry(
                    appName + ":" + nameof(SoldeNiaWriter) + ":" + "file-close",
                    "Failed to rename the file from " + bsEventParam + " to " + tempPath,
                    EventLogEntryType.Error);
            }
        }

        // Disk-full notifies listeners, then stops.
        if (bsEventName == "disk-full")
        {
            DiskFull?.Invoke(this, EventArgs.Empty);
            await StopAsync();
        }
        else if (bsEventParam == "0x80040200" || bsEventParam == "0x80040210")
        {
            await RestartAsync();
        }
        else if (bsEventParam == "0x80010105")
        {
            EventLog.WriteEntry(appName + ":" + nameof(SoldeNiaWriter) + ":" + "OnEventSafe",
                bsEventName + ":" + bsEventParam + "\nRPC_E_SERVERFAULT - COM level error.", EventLogEntryType.Error);
        }
        else if (bsEventParam == "0x800706BE")
        {
            EventLog.WriteEntry(appName + ":" + nameof(SoldeNiaWriter) + ":" + "OnEventSafe",
                bsEventName + ":" + bsEventParam + "\nHRESULT_FROM_WIN32(RPC_S_CALL_FAILED) - COM level error.",
                EventLogEntryType.Error);

            await RestartAsync();
        }
        else if (bsEventParam == "0x8007000F")
        {
            EventLog.WriteEntry(appName + ":" + nameof(SoldeNiaWriter) + ":" + "OnEventSafe",
                $"{bsEventName}:{bsEventParam}\nHRESULT_FROM_WIN32(ERROR_INVALID_DRIVE), There is probably something wrong with the file path.\nFile path:{Path}",
                EventLogEntryType.Error);
            TransportAborted?.Invoke(this,
                $"ErrorCode:0006 Encoding stopped, Attempting to record to an invalid drive.\nFile path:{Path}");
            await StopAsync();
        }
        else if (bsEventParam == "0x80004005")
        {
            TransportAborted?.Invoke(this,
                "ErrorCode:0003 Encoding stopped, Either your GPU is at it's encoding limit or your video input was interrupted.");

            // Stays -1 when there is no input.
            var inputState = (eMState) (-1);
            input?.ObjectStateGet(out inputState);

            EventLog.WriteEntry(appName + ":" + nameof(SoldeNiaWriter) + ":" + "EncodingStopped",
                $"Path: {Path}\nUseGPU: {UseGPU}\nInput: {inputState}",
                EventLogEntryType.Error);

            await StopAsync();
        }
        else if (bsEventParam == "0x80040274")
        {
            var erroMessage = "ErrorCode:0009 Encoding Stopped (Initialization error?). Please ensure your video card drivers are up to date.";

            TransportAborted?.Invoke(this, erroMessage);

            // Stops before logging, so the log entry is written after the writer closes.
            await StopAsync();

            EventLog.WriteEntry(appName + ":" + nameof(SoldeNiaWriter) + ":" + "EncodingStopped",
                erroMessage, EventLogEntryType.Error);
        }
        else if (bsEventName?.Contains("error") == true)
        {
            try
            {
                string name;

                writer.WriterNameGet(out name);

                EventLog.WriteEntry(
                    appName + ":" + nameof(SoldeNiaWriter) + ":" + "OnEventSafe" + ":Error",
                    $"{bsEventName}:{bsEventParam}.\nWriter {name} encountered an error",
                    EventLogEntryType.Error);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(
                    appName + ":" + nameof(SoldeNiaWriter) + ":" + "OnEventSafe" + ":UnknownError",
                    $"ErrorCode: {bsEventParam}\nException:\n{ex}\nInnerException:\n{ex.InnerException?.Message}",
                    EventLogEntryType.Error);
            }

            TransportAborted?.Invoke(this, "ErrorCode: " + bsEventParam);
            FileCompleted?.Invoke(this, Path);
            await StopAsync();
        }
        else
        {
            EventLog.WriteEntry(appName + ":" + nameof(SoldeNiaWriter) + ":" + "OnEventSafe",
                $"{header}: {bsChannelID} - {bsEventName} - {bsEventParam}",
                EventLogEntryType.Information);

            // The event object is released only in this final branch.
            if (pEventObject != null)
                SymeBex.FenreRia.Helpers.Helpers.ReleaseComObj(pEventObject);
        }
    }
}
