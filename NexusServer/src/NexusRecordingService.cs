/*
 * Wraps an INexusRecorder as a time source and checks the project path and record folder before
 * each start. It builds the output file name from the channel and ROV, and times the recording
 * with a Stopwatch. Failed checks don't throw: they set AlertLevel to Error and fill AlertText,
 * and the recorder is not started. IsRecording and ProjectPath are read straight from the
 * recorder.
 */
using SoldeNia.Core.Interfaces;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

public class NexusRecordingService : ITimeSourceService
{
	private readonly INexusRecorder nexusRecorder;
	private Stopwatch recordingTimer = new();

	public string AlertLevel { get; private set; } = "None";

	public NexusRecordingService(INexusRecorder nexusRecorder)
	{
		this.nexusRecorder = nexusRecorder;
	}

	public string AlertText { get; private set; }
	public string ChannelName { get; set; }
	public string DeviceName { get; set; }

	public TimeSpan Duration => recordingTimer.Elapsed;

	public string Filename { get; private set; }

	public bool IsRecording => nexusRecorder.IsRecording;

	public string ProjectPath => nexusRecorder.ProjectPath;

	public string RecordFolder { get; private set; }

	public string ROV { get; set; }
	public string SurveyTime { get; set; }

	public DateTime Now()
	{
		// An unparseable or null SurveyTime yields DateTime.MinValue rather than an exception.
		return DateTime.TryParse(SurveyTime, out var result) ? result : default;
	}

	public async Task SetRecordFolderAsync(string value)
	{
		RecordFolder = value;

		// A running recording is restarted so the new folder takes effect; DateTime.Parse throws
		// if SurveyTime can't be parsed.
		if (IsRecording)
		{
			await StartAsync(DateTime.Parse(SurveyTime));
		}
	}

	public async Task StartAsync(DateTime recordTime)
	{
		if (string.IsNullOrEmpty(ProjectPath))
		{
			AlertLevel = "Error";
			AlertText = "Please set Project Path on DVR+Overlay";
			return;
		}
		var recordFolder = RecordFolder ?? string.Empty;
		if (!IsInsideProjectPath(recordFolder))
		{
			AlertLevel = "Error";
			AlertText = "Record folder must be inside the Project Path";
			return;
		}
		AlertLevel = "None";
		AlertText = string.Empty;
		Filename = GetFilename(recordTime);
		Filename = Filename.TrimEnd(' ');
		Filename += ".mp4";

		// The timer is replaced before the recorder starts, so Duration counts from this start.
		recordingTimer = Stopwatch.StartNew();
		await nexusRecorder.StartAsync(ProjectPath, recordFolder, Filename);
	}

	private bool IsInsideProjectPath(string folder)
	{
		// Example: ProjectPath /proj with folder a gives /proj/a (inside), ../x gives /x
		// (outside), and an empty folder gives /proj itself; the added separator stops /project2
		// from matching /proj.
		var basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ProjectPath));
		var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(basePath, folder)));
		return fullPath == basePath
			|| fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.Ordinal);
	}

	private static string ToFileNamePart(string value)
	{
		var invalid = Path.GetInvalidFileNameChars();
		var chars = value.ToCharArray();
		for (var i = 0; i < chars.Length; i++)
		{
			if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == '/' || chars[i] == '\\')
			{
				chars[i] = '_';
			}
		}
		return new string(chars);
	}

	public async Task StopAsync()
	{
		await nexusRecorder.StopAsync();
		recordingTimer.Stop();
	}

	public byte[] TakeStill()
	{
		return nexusRecorder.TakeStill();
	}

	private string GetFilename(DateTime timeStamp)
	{
		var result = "${yyyy}-${MM}-${dd} ${HH}${mm}${ss}";

		if (!string.IsNullOrEmpty(ChannelName) || !string.IsNullOrEmpty(ROV))
		{
			if (!string.IsNullOrEmpty(ChannelName))
			{
				result += " - " + ToFileNamePart(ChannelName);
			}
			if (!string.IsNullOrEmpty(ROV))
			{
				result += " - [" + ToFileNamePart(ROV) + "]";
			}
		}

		return result;
	}
}
