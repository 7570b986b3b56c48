/*
 * Keeps the picture path template, and optionally a CSV data log, following the recorder's output
 * path. Each parsed recording path sets the picture template to that recording's directory plus
 * the picture filename template. When data logging was supplied, it also computes a matching .csv
 * path and moves an active log there. State changes start logging at that stored path and, on
 * stop, restore the picture template from PicturePathVM and stop logging. IsListening turns both
 * handlers off.
 */
using GalaSoft.MvvmLight;
using SoldeNia.Core.Interfaces;
using DravaFen.Features.Data;
using DravaFen.Features.Recording;
using DravaFen.Services;
using SymeBex.Enums;
using System.IO;

namespace DravaFen.Features.Stills;

public class RecordingDirectorySyncService: ObservableObject
{
    /// <summary>
    /// Determines whether changes in the recorder's path trigger changes in the picture path template.
    /// </summary>
    public bool IsListening { get; set; } = true;
    private readonly DataLoggingService dataLoggingService;
    private readonly IPathParsingService dataParsingService;
    private readonly IPathParsingService pictureParsingService;
    private readonly PathService picturePathService;
    private readonly PicturePathVM picturePathVM;
    private string dataPath;

    /// <summary>
    /// Passes null data logging services, so only the picture template is synced.
    /// </summary>
    public RecordingDirectorySyncService(SoldeNiaRecorder recordingVM, PicturePathVM picturePathVM, PathService picturePathService, IPathParsingService pictureParsingService) : this(recordingVM, picturePathVM, picturePathService, pictureParsingService, null, null)
    {
    }
    public RecordingDirectorySyncService(SoldeNiaRecorder recordingVM, PicturePathVM picturePathVM, PathService picturePathService, IPathParsingService pictureParsingService, DataLoggingService dataLoggingService, IPathParsingService dataParsingService)
    {
        this.picturePathVM = picturePathVM;
        this.picturePathService = picturePathService;
        this.pictureParsingService = pictureParsingService;
        this.dataLoggingService = dataLoggingService;
        this.dataParsingService = dataParsingService;

        recordingVM.PathTimeParsed += RecordingVM_PathTimeParsed;
        recordingVM.RecordingStateChanged += RecordingVM_RecordingStateChanged;
    }

    private void RecordingVM_PathTimeParsed(object sender, string e)
    {
        if (IsListening is false)
            return;

        //This is loaded before its set, so it has a chance to be null
        if (dataLoggingService is not null && dataParsingService is not null)
        {
            string path = Path.GetDirectoryName(e);
            path = dataParsingService.Parse(path, true, default);
            string filename = Path.GetFileName(e);
            // The recording file name with .mp4 swapped for .csv, so cam.mp4 becomes cam.csv, is
            // passed through the channel parser with this picture path's Id.
            filename = PathParsingService.ParseChannel(filename.Replace(".mp4", ".csv"), picturePathVM.Id, "current");
            dataPath = Path.Combine(path, filename);
            // Only an active log is moved now; otherwise the path waits for the Recording state.
            if (dataLoggingService.IsLogging)
                try
                {
                    dataLoggingService.StartLogging(dataPath);
                }
                catch { }
        }

        // For example, if parsing yields D:\Rec\cam.mp4 and FilenameTemplate is img, the template
        // becomes D:\Rec\img.
        string picturePath = pictureParsingService.Parse(e, true, default);
        picturePath = Path.GetDirectoryName(picturePath);
        string pictureFilename = picturePathVM.FilenameTemplate;
        string pictureDirectory = Path.Combine(picturePath, pictureFilename);
        picturePathService.PathTemplate = pictureDirectory;
    }

    private void RecordingVM_RecordingStateChanged(object sender, RecordingStates e)
    {
        if (IsListening is false)
        {
            if (e is RecordingStates.Stopped)
                IsListening = false;
            return;
        }

        if (e is RecordingStates.Recording)
        {
            if (dataLoggingService is null)
                return;
            try
            {
                dataLoggingService.StartLogging(dataPath);
            }
            catch { }
        }
        if (e is RecordingStates.Stopped)
        {
            // Undoes the template set during recording; this runs even when no data logging was
            // supplied.
            picturePathService.PathTemplate = picturePathVM.GetFullPathTemplate();

            if (dataLoggingService is null)
                return;
            dataLoggingService.StopLogging();
        }
    }
}
