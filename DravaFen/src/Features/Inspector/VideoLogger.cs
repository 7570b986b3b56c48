/*
 * Appends a CSV row to videolog.csv in the grid's base directory each time the multi-channel
 * recorder raises a file event. The subscription is made in the constructor. Each row holds a
 * timestamp, the word Channel, the channel number looked up for the sending recorder, and the
 * event text.
 */
using DravaFen.Features.Grid;
using DravaFen.Features.Recording;
using SymeBex.Interfaces;
using SoldeNia.Core.Interfaces;
using DravaFen.Services;
using System;
using System.IO;

namespace DravaFen.Features.Inspector;

public class VideoLogger
{
    private readonly GridPathSourceService gridPathSourceService;
    private readonly ILogger logger;
    private readonly ITimeSourceService timeSource;
    private readonly Func<SoldeNiaRecorder, int> getChannelNumber;

    public VideoLogger(MultiChannelRecorder multiChannelRecorder, ILogger logger, GridPathSourceService gridPathSourceService, ITimeSourceService timeSource, Func<SoldeNiaRecorder, int> getChannelNumber)
    {
        this.logger = logger;
        this.gridPathSourceService = gridPathSourceService;
        this.timeSource = timeSource;
        this.getChannelNumber = getChannelNumber;

        multiChannelRecorder.OnFileEvent += OnFileEvent;
    }

    /// <summary>
    /// The sender must be a SoldeNiaRecorder, because it is cast to one to get its channel number.
    /// The base directory is read anew at each event.
    /// </summary>
    private async void OnFileEvent(object? sender, string e)
    {
        await logger.LogAsync($"{timeSource.Now().ToString("yyyy-MM-dd HHmmss.fff")},Channel,{getChannelNumber((SoldeNiaRecorder)sender!)},{e}", new FileInfo(Path.Combine(gridPathSourceService.BaseDirectory, "videolog.csv")));
    }
}
