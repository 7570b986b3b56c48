/*
 * Starts a CSV data log when multi-channel recording begins and stops it when recording ends. The
 * constructor subscribes to the recorder's IsRecordingChanged event. The handler builds the log
 * path from the grid path service's base directory as it stands when recording starts.
 */
using DravaFen.Features.Data;
using DravaFen.Features.Grid;
using DravaFen.Services;
using System.IO;

namespace DravaFen.Features.Inspector
{
  public class DataLogger
  {
    private readonly DataLoggingService dataLoggingService;

    private readonly GridPathSourceService gridPathSourceService;

    public DataLogger(
      MultiChannelRecorder multiChannelRecorder,
      GridPathSourceService gridPathSourceService,
      DataLoggingService dataLoggingService)
    {
      multiChannelRecorder.IsRecordingChanged
        += OnIsRecordingChanged;

      this.gridPathSourceService = gridPathSourceService;

      this.dataLoggingService = dataLoggingService;
    }

    private void OnIsRecordingChanged(object sender, bool e)
    {
      if (e)
      {
        // The file name is fixed, so each session logs to datalog.csv in whatever base directory
        // is current at that moment.
        string filepath =
          Path.Combine(
            gridPathSourceService.BaseDirectory,
            "datalog.csv");

        dataLoggingService.StartLogging(filepath);

        return;
      }

      dataLoggingService.StopLogging();
    }
  }
}
