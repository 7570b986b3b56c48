/*
 * Records the external audio input to an MP3 beside each video recording, driven by the recorder's
 * started, split and stopped events. On start it aims an MWriter at a path derived from the video
 * path and attaches it to the live source, if enabled and an external device is selected. On each
 * split it renames the writer's target to match the new segment. On stop it closes the writer.
 * splitNumber is shared between these handlers and restarts at zero with each recording.
 */
using GalaSoft.MvvmLight;
using SoldeNia.Core.Interfaces;
using SoldeNia.Standard.Interfaces;
using DravaFen.Features.Recording;
using SymeBex.Attributes;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System;
using System.Threading.Tasks;

namespace DravaFen.Features.AudioInput;

[System.Reflection.Obfuscation(Exclude = true)]
public class AudioRecordingService : ObservableObject, ISetting, IId
{
    private readonly MPLATFORMLib.MWriterClass audioWriter = new();
    private readonly MPLATFORMLib.MLiveClass? audioInput;
    private readonly SoldeNiaRecorder recordingVM;
    private readonly ITimeSourceService timeSource;

    private bool isEnabled;
    private int splitNumber;

    [Newtonsoft.Json.JsonConstructorAttribute]
    public AudioRecordingService(int id)
    {
        Id = id;
    }

    public AudioRecordingService(MPLATFORMLib.MLiveClass audioInput, SoldeNiaRecorder recordingVM, ITimeSourceService timeSource, int id) : this(id)
    {
        this.audioInput = audioInput;
        this.recordingVM = recordingVM;
        this.timeSource = timeSource;

        recordingVM.RecordingStarted += RecordingVM_RecordingStarted;
        recordingVM.FileSplit += RecordingVM_FileSplit;
        recordingVM.RecordingStopped += RecordingVM_RecordingStopped;
    }

    [PrimaryKey]
    public int Id { get; set; }

    public bool IsEnabled
    {
        get => isEnabled;
        set => Set(ref isEnabled, value);
    }

    public Task ApplySettingsAsync(object clone)
    {
        var dvrAudioService = clone as AudioRecordingService;

        IsEnabled = dvrAudioService.IsEnabled;

        return Task.CompletedTask;
    }

    private void RecordingVM_FileSplit(object sender, string e)
    {
        var filePath = e;

        // The regex takes the four-digit suffix before ".mp4" and swaps in the running count, so
        // "rec_0007.mp4" with the count now 1 gives "rec_0001.mp4" and then "rec_0001_audio.mp3".
        var match = Regex.Match(e, @"(_\d{4})\.mp4");
        splitNumber++;

        if (match.Success)
        {
            filePath = filePath.Replace(match.Groups[1].Value, $"_{splitNumber:D4}");
        }

        var audioPath = filePath.Replace(".mp4", "_audio.mp3");

        try
        {
            // The options select an MP3 container, no video codec and the LAME MP3 encoder; a cast
            // failure here is written to the Windows event log instead of being thrown.
            audioWriter.WriterNameSet(audioPath, " format='mp3' video::codec='null' audio::codec='libmp3lame'");
        }
        catch (InvalidCastException invalidCastException)
        {
            EventLog.WriteEntry("AudioRecordingService", $"Audio recording failed to split.\n{audioPath}\n{invalidCastException}", EventLogEntryType.Error);
        }
    }

    private void RecordingVM_RecordingStarted(object sender, EventArgs e)
    {
        // The count is reset before the enabled check, so numbering restarts at every recording
        // even when audio recording is off.
        splitNumber = 0;

        if (!IsEnabled)
        {
            return;
        }

        audioInput.DeviceGet("ext_audio", out var deviceName, out _, out _);

        // A null device name counts the same as the "<no external audio>" entry: there is nothing
        // to record.
        if (deviceName?.Equals("<no external audio>", StringComparison.InvariantCultureIgnoreCase) ?? true)
        {
            return;
        }

        var path = recordingVM.Path.Replace(".mp4", "_audio.mp3");

        if (File.Exists(path))
        {
            // An existing file is kept and the new one gets a timestamp from the time source in
            // the yyyy-MM-dd HHmmss.fff format.
            path = path.Replace("_audio.mp3", $"_audio_{timeSource.Now():yyyy-MM-dd HHmmss.fff}.mp3");
        }

        audioWriter.WriterNameSet(path, " format='mp3' video::codec='null' audio::codec='libmp3lame'");
        audioWriter.ObjectStart(audioInput);
    }

    private void RecordingVM_RecordingStopped(object sender, EventArgs e)
    {
        // The writer is closed on every stop, whether or not this service started it.
        audioWriter.ObjectClose();
    }
}
