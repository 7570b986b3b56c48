using SoldeNia.Core.Interfaces;
using DravaFen.Features.RDI;
using DravaFen.Features.Stills;
using DravaFen.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DravaFen.Features.Grid;

/// <summary>
/// Fans still-frame capture and RDI start/stop out across every channel. Only RDI view models whose
/// Id matches a frame grab service Id take part.
/// </summary>
public class MultiChannelFramegrabber
{
    private readonly IEnumerable<(FrameGrabService frameGrabService, IPathParsingService pathParsingService)> frameGrabServices;
    private readonly List<PathService> picturePathServices;
    private readonly PictureSavingService pictureSavingService;
    private readonly IEnumerable<RDIVM> rdiVMs;
    private readonly ITimeSourceService timeSource;

    public MultiChannelFramegrabber(IEnumerable<(FrameGrabService frameGrabService, IPathParsingService pathParsingService)> frameGrabServices, ITimeSourceService timeSource, PictureSavingService pictureSavingService, IEnumerable<RDIVM> rdiVMs, List<PathService> picturePathServices)
    {
        this.frameGrabServices = frameGrabServices;
        this.timeSource = timeSource;
        this.pictureSavingService = pictureSavingService;
        this.rdiVMs = rdiVMs;
        this.picturePathServices = picturePathServices;
    }

    public event EventHandler<string> FramegrabTaken;

    public event EventHandler<string> OnFileEvent;

    /// <summary>
    ///     Gets or sets the path template. This is picture path template for all the framegrabbers.
    /// </summary>
    /// <value>
    ///     The path template.
    /// </value>
    public string PathTemplate { get; set; }

    /// <summary>
    ///     Asynchronously starts the RDI process.
    /// </summary>
    /// <remarks>
    ///     This method initializes the path templates and starts the RDI grabbers. It performs each step in parallel
    ///     to improve performance. The method waits for a brief period before starting the RDI grabbers to ensure
    ///     the system is ready for the operation.
    /// </remarks>
    public async Task StartRDI()
    {
        // The shared template is copied into every picture path service before any grabber starts,
        // so all channels use the same stills directory.
        Parallel.ForEach(this.picturePathServices, p =>
        {
            p.PathTemplate = this.PathTemplate;
        });

        // Every matched grabber is given a rate of 1 before it starts.
        Parallel.ForEach(this.GetRDIVMs(), r =>
        {
            r.RDIRate = 1;
        });

        // The 200 ms pause sits between setting the templates and rates and starting the grabbers.
        await Task.Delay(200);

        // Each channel starts on its own task, and an exception from one channel is swallowed so
        // the others still start.
        await Task.WhenAll(this.GetRDIVMs().Select(vm => Task.Run(async () =>
        {
            try
            {
                vm.StartRDI();
            }
            catch { }
        })));
    }

    /// <summary>
    ///     Stops the RDI for all channels asynchronously.
    /// </summary>
    /// <remarks>
    ///     This method stops the RDI grabbers for each channel. It is designed to
    ///     handle multiple channels concurrently, improving performance in systems with multiple video sources.
    /// </remarks>
    public async Task StopRDIAsync()
    {
        // Channels stop concurrently, and a failure on one channel does not stop the rest.
        await Task.WhenAll(this.GetRDIVMs().Select(vm => Task.Run(() =>
        {
            try
            {
                vm.StopRDICmd.Execute(null);
            }
            catch { }
        })));
    }

    /// <summary>
    ///     Takes snapshots from all channels.
    /// </summary>
    public void TakeFramegrab()
    {
        // The time is resolved once for all channels while the ${type} token is kept literal, so
        // every channel's still carries the same timestamp.
        string parsedTimeFilename = PathParsingService.Parse(this.PathTemplate, this.timeSource.Now(), "${type}");

        foreach ((FrameGrabService frameGrabService, IPathParsingService pathParsingService) in this.frameGrabServices)
        {
            // Each channel is captured on a task nobody awaits, so this method returns before any
            // file is written. Failures are silently dropped.
            _ = Task.Run(async () =>
            {
                string parsedPicturePath = pathParsingService.Parse(parsedTimeFilename) + ".jpg";

                try
                {
                    System.IO.Stream picture = (await frameGrabService.TakePictureAsync()).Item1;

                    // A channel that yields no picture writes no file and raises no event.
                    if (picture == null)
                    {
                        return;
                    }

                    System.IO.FileInfo path = await this.pictureSavingService.SavePictureAddExifAsync(picture, parsedPicturePath);
                    // A null result is answered with one more attempt under a name suffixed with
                    // the local wall-clock time to the millisecond. Note that "hh" is the 12-hour
                    // clock, so a morning and an evening save can produce the same suffix.
                    if (path == null)
                    {
                        path = await this.pictureSavingService.SavePictureAddExifAsync(picture, parsedPicturePath.Replace(".jpg", DateTime.Now.ToString("_yyyyMMddhhmmssfff") + ".jpg"));
                    }

                    if (path != null)
                    {
                        this.FramegrabTaken?.Invoke(this, path.FullName);
                        // The event text is CSV-shaped: Channel,<id>,File Saved,<full path>.
                        this.OnFileEvent?.Invoke(this, $"Channel,{frameGrabService.Id},File Saved,{path.FullName}");
                    }
                }
                catch
                {
                }
            });
        }
    }

    /// <summary>
    ///     Gets the framegrab identifiers.
    /// </summary>
    /// <returns></returns>
    private IEnumerable<int> GetFramegrabIDs()
    {
        return this.frameGrabServices.Select(r => r.frameGrabService.Id);
    }

    /// <summary>
    ///     Gets the rdi vm's.
    /// </summary>
    /// <returns></returns>
    private IEnumerable<RDIVM> GetRDIVMs()
    {
        // GetFramegrabIDs is run again for every view model, so the filter reflects the current
        // frame grab services each time it is enumerated.
        return this.rdiVMs.Where(r => this.GetFramegrabIDs().Contains(r.Id));
    }
}
