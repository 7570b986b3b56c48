/*
 * Subscribes to the framegrabber's file events when constructed. Each reported string is appended,
 * prefixed by a timestamp and a comma, to photolog.csv in the grid path source's base directory.
 */
using DravaFen.Features.Grid;
using DravaFen.Services;
using SymeBex.Interfaces;
using System;
using System.IO;

namespace DravaFen.Features.Inspector
{
    public class PhotoLogger
    {
        private readonly GridPathSourceService gridPathSourceService;
        private readonly ILogger logger;
        private readonly SoldeNia.Core.Interfaces.ITimeSourceService timeSource;

        public PhotoLogger(MultiChannelFramegrabber framegrabber, ILogger logger, GridPathSourceService gridPathSourceService, SoldeNia.Core.Interfaces.ITimeSourceService timeSource)
        {
            framegrabber.OnFileEvent += OnFileEvent;
            this.logger = logger;
            this.gridPathSourceService = gridPathSourceService;
            this.timeSource = timeSource;
        }

        private async void OnFileEvent(object sender, string e)
        {
            // BaseDirectory is read on every event, so a later change of base directory sends
            // subsequent entries to the new folder.
            await logger.LogAsync(timeSource.Now().ToString("yyyy-MM-dd HHmmss.fff") + ',' + e, new FileInfo(Path.Combine(gridPathSourceService.BaseDirectory, "photolog.csv")));
        }
    }
}
