using SoldeNia.Core.Interfaces;
using DravaFen.Features.Data;
using DravaFen.Features.Inspector;
using DravaFen.Features.Stills;
using DravaFen.Services;
using SymeBex.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using DravaFen.Features.RDI;

namespace DravaFen.Features.Grid;

/// <summary>
/// Coordinates grid recording, stills, data logging and timed file splitting. Each split can
/// resolve the path template again, so the date and tags are picked up.
/// </summary>
public class SyncRecordingService
{
    private readonly DataLoggingService dataLoggingService;
    private readonly MultiChannelFramegrabber framegrabber;
    private readonly GridPathSourceService gridPathSourceService;
    private readonly PathService pathService;
    private readonly MultiChannelRecorder recorder;
    private readonly RecordingDirectorySyncService[] recordingDirectorySyncServices;
    private readonly EventsService eventsService;
    private readonly ITimeSourceService timeSourceService;
    private TimeSpan recordingDuration;
    private RecordingStates recordingState;
    private bool reevaluateTags = true;
    private int splitTimeMinutes = 15;
    /// <summary>
    /// The interval starts at 15 minutes to match splitTimeMinutes. The setter keeps the two in
    /// step.
    /// </summary>
    private Timer splitTimer = new Timer(TimeSpan.FromMinutes(15).TotalMilliseconds);

    /// <summary>
    ///     Initializes a new instance of the <see cref="SyncRecordingService" /> class.
    /// </summary>
    /// <param name="recorder"></param>
    /// <param name="pathService">The picture path service.</param>
    /// <param name="gridPathSourceService">The grid path source service.</param>
    /// <param name="timeSourceService">The time source service.</param>
    /// <param name="dataLoggingService">The data logging service.</param>
    /// <param name="framegrabber">The framegrabber.</param>
    /// <param name="recordingDirectorySyncServices"></param>
    /// <param name="eventsService">The events service.</param>
    public SyncRecordingService(MultiChannelRecorder recorder, PathService pathService, GridPathSourceService gridPathSourceService, ITimeSourceService timeSourceService, DataLoggingService dataLoggingService, MultiChannelFramegrabber framegrabber, RecordingDirectorySyncService[] recordingDirectorySyncServices, EventsService eventsService)
    {
        this.recorder = recorder;
        this.gridPathSourceService = gridPathSourceService;
        this.timeSourceService = timeSourceService;
        this.dataLoggingService = dataLoggingService;
        this.framegrabber = framegrabber;
        this.recordingDirectorySyncServices = recordingDirectorySyncServices;
        this.eventsService = eventsService;

        this.recorder = recorder;
        this.pathService = pathService;

        this.recorder.RecordingStateChanged += this.Recorder_RecordingStateChanged;
        this.recorder.RecordingDurationChanged += this.Recorder_RecordingDurationChanged;

        this.recorder.OnFileEvent += this.Recorder_OnFileEvent;

        this.splitTimer.Elapsed += this.SplitTimer_Tick;
    }

    private void Recorder_OnFileEvent(object sender, string e)
    {
        if (e.Contains("Error"))
        {
            this.RecordingError?.Invoke(sender, e);
        }
    }

    public event EventHandler<string> RecordingError;
    public event EventHandler<TimeSpan> RecordingDurationChanged;
    public event EventHandler<RecordingStates> RecordingStateChanged;

    public event EventHandler<bool> ReevaluateTagsChanged;

    public event EventHandler<int> SplitTimeMinutesChanged;

    /// <summary>
    ///     Gets a value indicating whether this instance is recording.
    /// </summary>
    /// <value>
    ///     <c>true</c> if this instance is recording; otherwise, <c>false</c>.
    /// </value>
    public bool IsRecording => this.recorder.IsRecording;

    /// <summary>
    ///     Gets the recording duration.
    /// </summary>
    /// <value>
    ///     The recording duration.
    /// </value>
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
            this.RecordingDurationChanged?.Invoke(this, this.recordingDuration);
        }
    }

    /// <summary>
    ///     Gets the recording state.
    /// </summary>
    /// <value>
    ///     The state of the recording.
    /// </value>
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
            this.RecordingStateChanged?.Invoke(this, this.recordingState);
        }
    }

    /// <summary>
    ///     Gets or sets a value indicating whether [reevaluate tags].
    /// </summary>
    /// <value>
    ///     <c>true</c> if [reevaluate tags]; otherwise, <c>false</c>.
    /// </value>
    public bool ReevaluateTags
    {
        get => this.reevaluateTags;
        set
        {
            if (this.reevaluateTags == value)
            {
                return;
            }

            this.reevaluateTags = value;
            this.ReevaluateTagsChanged?.Invoke(this, this.reevaluateTags);
        }
    }

    /// <summary>
    ///     Gets or sets the split time in minutes
    /// </summary>
    /// <value>
    ///     The split time minutes.
    /// </value>
    public int SplitTimeMinutes
    {
        get => this.splitTimeMinutes;
        set
        {
            // Don't allow 0 since you can't take 0 minute splits
            if (value < 1)
            {
                // Values below 1, including 0 and negatives, are clamped to 1 minute.
                value = 1;
            }

            if (this.splitTimeMinutes == value)
            {
                return;
            }

            this.splitTimeMinutes = value;
            this.splitTimer.Interval = TimeSpan.FromMinutes(this.splitTimeMinutes).TotalMilliseconds;
            this.SplitTimeMinutesChanged?.Invoke(this, this.splitTimeMinutes);
        }
    }

    /// <summary>
    ///     Gets the recording states.
    /// </summary>
    /// <returns></returns>
    public Dictionary<int, RecordingStates> GetRecordingStates()
    {
        return this.recorder.GetRecordingStates();
    }

    /// <summary>
    ///     Gets if the picture path is valid
    /// </summary>
    /// <returns></returns>
    public bool IsPathValid()
    {
        return this.pathService.IsPathValid(out _);
    }

    /// <summary>
    ///     Starts the RDI.
    /// </summary>
    public void StartRDI()
    {
        if (this.framegrabber == null)
        {
            return;
        }

        try
        {
            // if the filename chosen is bogus
            if (!this.pathService.IsPathValid(out _))
            {
                return;
            }

            this.SetStillsDirectory();

            // Not awaited, so the catch below only sees exceptions thrown before StartRDI's first
            // await.
            this.framegrabber.StartRDI();
        }
        catch { }
    }

    /// <summary>
    ///     Starts the recording
    /// </summary>
    public async Task StartRecordingAsync()
    {
        // if the filename chosen is bogus
        if (!this.pathService.IsPathValid(out _))
        {
            return;
        }

        // The directory sync services stop listening while recording and resume in
        // StopRecordingAsync.
        if (this.recordingDirectorySyncServices != null)
        {
            foreach (RecordingDirectorySyncService svc in this.recordingDirectorySyncServices)
            {
                svc.IsListening = false;
            }
        }

        this.SetVideosDirectory();

        await this.recorder.StartAsync();

        // The timer starts only after all recorders have started, so the first split comes one
        // full interval after the start.
        this.splitTimer.Start();
    }

    /// <summary>
    ///     Stops the RDI.
    /// </summary>
    public async Task StopRDIAsync()
    {
        await this.framegrabber.StopRDIAsync();
    }

    /// <summary>
    ///     Stops the recording
    /// </summary>
    public async Task StopRecordingAsync()
    {
        // The split timer is stopped first, so no split can run against recorders that are
        // stopping.
        this.splitTimer.Stop();
        await this.recorder.StopAsync();

        if (this.dataLoggingService != null)
        {
            this.dataLoggingService.StopLogging();
        }

        if (this.recordingDirectorySyncServices != null)
        {
            foreach (RecordingDirectorySyncService svc in this.recordingDirectorySyncServices)
            {
                svc.IsListening = true;
            }
        }
    }

    /// <summary>
    ///     Takes the framegrab of a RDI frame
    /// </summary>
    public void TakeFramegrab()
    {
        if (this.framegrabber == null)
        {
            return;
        }

        try
        {
            // if the filename chosen is bogus
            if (!this.pathService.IsPathValid(out _))
            {
                return;
            }

            this.SetStillsDirectory();

            this.framegrabber.TakeFramegrab();
        }
        catch { }
    }

    /// <summary>
    ///     Recorders the recording duration changed.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The instance containing the event data.</param>
    private void Recorder_RecordingDurationChanged(object sender, TimeSpan e)
    {
        this.RecordingDuration = e;
    }

    /// <summary>
    ///     Recorders the recording state changed.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The instance containing the event data.</param>
    private void Recorder_RecordingStateChanged(object sender, RecordingStates e)
    {
        this.RecordingState = e;
    }

    /// <summary>
    ///     Sets the directory for images.
    /// </summary>
    private void SetStillsDirectory()
    {
        string type = "Stills";
        DateTime now = this.timeSourceService.Now();

        // Strip extensions
        string template = this.gridPathSourceService.GetFullPathTemplate();
        // ${type} is filled with "Stills" before parsing. The file name of the template, without
        // its extension, becomes the final folder under the parsed directory.
        template = template.Replace("${type}", type);

        string parseType = System.IO.Path.GetFileNameWithoutExtension(template);

        string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(this.pathService.PathParsingService.Parse(template, overrideDate: now)), parseType);

        if (this.framegrabber != null)
        {
            this.framegrabber.PathTemplate = path;
        }
    }

    /// <summary>
    ///     Sets the directory for videos.
    /// </summary>
    private void SetVideosDirectory()
    {
        DateTime now = this.timeSourceService.Now();

        string template = this.gridPathSourceService.GetFullPathTemplate();

        // Only the time tokens are resolved here, and channel tokens are left for each recorder to
        // fill in. The .csv name resolves all tokens and then the channel token.
        string filename = this.pathService.PathParsingService.ParseTime(template, now) + ".mp4";
        string csv = this.pathService.PathParsingService.Parse(template, overrideDate: now);
        csv = PathParsingService.ParseChannel(csv) + ".csv";

        this.dataLoggingService?.StartLogging(csv);

        if (this.eventsService != null)
        {
            // The events log always sits in the base directory as eventslog.csv, whatever the
            // template.
            string eventsCsv = System.IO.Path.Combine(this.gridPathSourceService.BaseDirectory, "eventslog") + ".csv";
            this.eventsService.LoggingFilename = eventsCsv;
        }

        this.recorder.SetFilename(filename);
    }

    private void SplitTimer_Tick(object sender, EventArgs e)
    {
        // With ReevaluateTags off, each split keeps the name from the start of the recording. Only
        // the recorder's own parsing changes the result.
        if (this.ReevaluateTags)
        {
            this.SetVideosDirectory();
        }

        this.recorder.Split();
    }
}
