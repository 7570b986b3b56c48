/*
 * Drives a set of per-channel recorders as one recording: it starts, splits and stops them
 * together and folds their state into a single RecordingState, IsRecording and RecordingDuration.
 * SetFilename must be called before StartAsync or Split, since both parse the stored template
 * through each recorder's path parser. During a session the recorders' own splitting and
 * templating are off. While grid mode is active, recorder events are forwarded, and a recorder
 * that errors or stops during Recording makes the whole group stop. A precision timer runs between
 * start and stop and feeds the duration.
 */
using DravaFen.API.Interfaces;
using DravaFen.Features.Recording;
using DravaFen.Features.RDI;
using SymeBex;
using SymeBex.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Features.Grid;

public class MultiChannelRecorder : IRecorder
{
    private readonly IEnumerable<SoldeNiaRecorder> recorders;
    private readonly IGridModeTracker gridModeTracker;
    private readonly PrecisionTimer timer;
    private string filename;
    private bool isRecording;
    private TimeSpan recordingDuration;
    private RecordingStates recordingState;

    public MultiChannelRecorder(IEnumerable<SoldeNiaRecorder> recorders, IGridModeTracker gridModeTracker)
    {
        this.recorders = recorders;
        this.gridModeTracker = gridModeTracker;
        this.timer = new PrecisionTimer();
        this.timer.Tick += this.Timer_Tick;

        foreach (SoldeNiaRecorder recorder in recorders)
        {
            recorder.IsRecordingChanged += this.Recorder_IsRecordingChanged;
            recorder.FileSplit += this.Recorder_FileSplit;
            recorder.FileCompleted += this.Recorder_FileCompleted;
            recorder.FileStarted += this.Recorder_FileStarted;
            recorder.Error += this.Recorder_Error;
        }
    }

    public event EventHandler<bool> IsRecordingChanged;

    public event EventHandler<string> OnFileEvent;

    /// <summary>
    ///     Called when [recording duration changed].
    /// </summary>
    public event EventHandler<TimeSpan> RecordingDurationChanged;

    public event EventHandler<RecordingStates> RecordingStateChanged;

    public bool IsRecording
    {
        get => this.isRecording;
        private set
        {
            if (this.isRecording == value)
            {
                return;
            }

            this.isRecording = value;
            this.IsRecordingChanged?.Invoke(this, value);
        }
    }

    public TimeSpan RecordingDuration
    {
        get => this.recordingDuration;
        private set
        {
            if (this.recordingDuration == value)
            {
                return;
            }

            this.recordingDuration = value;
            this.RecordingDurationChanged?.Invoke(this, value);
        }
    }

    public RecordingStates RecordingState
    {
        get => this.recordingState;
        private set
        {
            if (this.recordingState == value)
            {
                return;
            }

            this.recordingState = value;
            // IsRecording is derived here, so it is true only in Recording; switching to
            // Initializing during start or stop reports not recording.
            this.IsRecording = value == RecordingStates.Recording;
            this.RecordingStateChanged?.Invoke(this, value);
        }
    }

    public string GetFilename()
    {
        return this.filename;
    }

    public string GetStatus() => this.RecordingState.ToString();

    /// <summary>
    ///     Gets the individual status of each channel.
    /// </summary>
    public Dictionary<int, RecordingStates> GetRecordingStates()
    {
        // Keys are positions in the recorder sequence, not channel ids: three recorders give keys
        // 0, 1 and 2.
        return this.recorders.ToDictionary(r => Array.IndexOf(this.recorders.ToArray(), r), r => r.RecordingState);
    }

    public void SetFilename(string filename)
    {
        this.filename = filename;
    }

    public void Split()
    {
        // Only recorders that are recording get a new file; each parses the stored template
        // itself, and the target folder is created first if missing.
        foreach (SoldeNiaRecorder recorder in this.recorders.Where(r => r.IsRecording))
        {
            string parsedFilename = recorder.PathParsingService.Parse(this.filename);

            string path = Path.GetDirectoryName(parsedFilename);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            recorder.Split(parsedFilename);
        }
    }

    /// <summary>
    ///     Starts this instance.
    /// </summary>
    public async Task StartAsync()
    {
        this.RecordingState = RecordingStates.Initializing;

        // sameFilename is true when the template holds no "${channel" token; then each start is
        // awaited and followed by a 100 ms pause, otherwise starts are spaced by 10 ms.
        bool sameFilename = !this.filename.Contains("${channel");
        // Recorders with no started input are skipped, including a recorder with no inputs at all.
        foreach (SoldeNiaRecorder recorder in this.recorders.Where(r => r.Inputs.Any(i => i.IsStarted == true)))
        {
            // Each recorder's own splitting and templating are turned off for the session; Split
            // drives file changes instead, and StopAsync turns both back on.
            recorder.DisableSplitting();
            recorder.DisableTemplating();
            if (sameFilename)
            {
                string parsedFilename = recorder.PathParsingService.Parse(this.filename);
                await recorder.StartAsync(parsedFilename);
                await Task.Delay(TimeSpan.FromMilliseconds(100));
            }
            else
            {
                recorder.StartAsync(recorder.PathParsingService.Parse(this.filename));
                await Task.Delay(TimeSpan.FromMilliseconds(10));
            }
        }

        // The timer starts after the start loop, and the state becomes Recording only then.
        this.timer.Start();

        this.RecordingState = RecordingStates.Recording;
    }

    /// <summary>
    ///     Stops this instance.
    /// </summary>
    public async Task StopAsync()
    {
        this.timer.Stop();

        // Moving to Initializing before stopping keeps Recorder_IsRecordingChanged from calling
        // StopAsync again as each recorder reports it stopped, since that handler acts only in
        // Recording.
        this.RecordingState = RecordingStates.Initializing;
        // The recorders' own splitting and templating come back for every channel, including those
        // that already stopped. Only channels still recording are stopped.
        foreach (SoldeNiaRecorder recorder in this.recorders)
        {
            if (recorder.IsRecording)
            {
                await recorder.StopAsync();
            }

            recorder.EnableSplitting();
            recorder.EnableTemplating();
        }

        this.RecordingState = RecordingStates.Idle;
    }

    /// <summary>
    ///     Recorders the error.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The exception event.</param>
    private void Recorder_Error(object sender, string e)
    {
        // Recorder events are ignored unless grid mode is active; an error then stops every
        // channel and is forwarded as "Error," plus the message, with the failing recorder as
        // sender.
        if (!this.gridModeTracker.IsActive)
        {
            return;
        }

        this.StopAsync();

        SoldeNiaRecorder rec = (SoldeNiaRecorder)sender;
        this.OnFileEvent?.Invoke(sender, "Error," + e);
    }

    /// <summary>
    ///     Recorders the file completed.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event argument.</param>
    private void Recorder_FileCompleted(object sender, string e)
    {
        if (!this.gridModeTracker.IsActive)
        {
            return;
        }

        // Forwarded with the recorder as sender, so listeners can tell channels apart.
        this.OnFileEvent?.Invoke(sender, "File Completed," + e);
    }

    /// <summary>
    ///     Recorders the file split.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The string event argument.</param>
    private void Recorder_FileSplit(object sender, string e)
    {
        if (!this.gridModeTracker.IsActive)
        {
            return;
        }

        this.OnFileEvent?.Invoke(sender, "File Split," + e);
    }

    /// <summary>
    ///     Recorders the file started.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="string" /> event argument.</param>
    private void Recorder_FileStarted(object sender, string e)
    {
        if (!this.gridModeTracker.IsActive)
        {
            return;
        }

        this.OnFileEvent?.Invoke(sender, "File Started," + e);
    }

    /// <summary>
    ///     Recorders the is recording changed.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="bool" /> instance containing the event data.</param>
    private void Recorder_IsRecordingChanged(object sender, bool e)
    {
        if (!this.gridModeTracker.IsActive)
        {
            return;
        }

        // A single channel dropping out during an active recording stops the whole group; a false
        // report while starting or stopping is ignored.
        if (e == false && this.RecordingState == RecordingStates.Recording)
        {
            this.StopAsync();
        }
    }

    /// <summary>
    ///     Timers the tick.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The instance containing the event data.</param>
    private void Timer_Tick(object sender, EventArgs e)
    {
        // The setter raises RecordingDurationChanged only when the value differs from the last
        // tick.
        this.RecordingDuration = this.timer.Duration;
    }
}
