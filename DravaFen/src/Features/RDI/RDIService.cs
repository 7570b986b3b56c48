/*
 * Repeats still capture in one of two modes. In the local mode, StartRDIAsync loops, taking and
 * saving a picture every RDIRate seconds until its token is cancelled by StopRDI or by a failure.
 * Each pass records its start time in rdiTimes. A 5-second timer reads those times to tune
 * rdiDriftCompensation, which the loop subtracts from its wait. In the internal mode, the remote
 * "/still/rdi" endpoints do the capturing. StartInternalRDIAsync starts them and a polling timer,
 * whose handler checks the remote state, restarts it after repeated misses and copies the remote
 * actual rate. Both modes report through IsRDIing, ActualRDIRate and the events.
 */
using DravaFen.API.Interfaces;
using DravaFen.Features.Rayfin;
using DravaFen.Features.Stills;
using SymeBex.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace DravaFen.Features.RDI
{
    public class RDIService
    {
        /// <summary>
        /// Used as a count of loop passes rather than seconds: the path is checked once
        /// pictureCount exceeds it.
        /// </summary>
        private const int QueueMaxSeconds = 10;
        /// <summary>
        /// Bounds in seconds between pictures, because the loop waits
        /// TimeSpan.FromSeconds(RDIRate); raw images get a higher lower bound.
        /// </summary>
        private const double RawRDIRateMin = 1.5;
        /// <summary>
        /// Also the width of the rdiTimes window, in seconds, used when pruning old start times.
        /// </summary>
        private const double RDIRateMax = 10;
        private const double RDIRateMin = 0.5;
        private readonly IAsyncPictureTaker compositeTaker;
        private readonly PathService picturePathService;
        private readonly PictureSavingService pictureSaver;
        private readonly RestHelper restHelper;
        /// <summary>
        /// Pictures per second, so its unit is the inverse of RDIRate's.
        /// </summary>
        private double actualRDIRate = RDIRateMin;
        private bool isRDIing;
        private int pictureCount;
        /// <summary>
        /// Subtracted from every wait in the local loop and retuned by the drift timer; restored to
        /// the default on each start.
        /// </summary>
        private TimeSpan rdiDriftCompensation = DefaultDriftCompensation;
        /// <summary>
        /// Counts polls in which the remote reported that it was not running.
        /// </summary>
        private int sanityCount;
        private CancellationTokenSource tokenSource;
        /// <summary>
        /// The interval is reset to RDIRate seconds before each internal start, so the remote state
        /// is polled once per expected picture.
        /// </summary>
        public Timer RDIInternalActualRateTimer = new Timer(TimeSpan.FromSeconds(RDIRateMin).TotalMilliseconds);
        private readonly Timer rdiDriftCompensationTimer = new Timer(TimeSpan.FromSeconds(5).TotalMilliseconds) { AutoReset = true };
        /// <summary>
        /// Start times of recent local loop passes, oldest first, pruned to the last RDIRateMax
        /// seconds.
        /// </summary>
        private readonly Queue<DateTime> rdiTimes = new Queue<DateTime>();

        public event EventHandler<double> ActualRDIRateChanged;
        public event EventHandler<string> CaptureFailed;
        public event EventHandler<bool> IsRDIingChanged;
        public event EventHandler RDIPictureSaved;

        /// <summary>
        /// Only wires the timer handlers; neither timer runs until a start method or GetStateAsync
        /// starts it.
        /// </summary>
        public RDIService(IAsyncPictureTaker compositeTaker, PictureSavingService pictureSaver, PathService picturePathService, RestHelper restHelper)
        {
            this.compositeTaker = compositeTaker;
            this.pictureSaver = pictureSaver;
            this.picturePathService = picturePathService;
            this.restHelper = restHelper;
            rdiDriftCompensationTimer.Elapsed += RdiDriftCompensationTimer_Elapsed;
            RDIInternalActualRateTimer.Elapsed += RdiInternalActualRateTimer_Elapsed;
        }

        public double ActualRDIRate
        {
            get { return actualRDIRate; }
            // Raises ActualRDIRateChanged only when the value actually differs.
            private set
            {
                if (actualRDIRate == value)
                {
                    return;
                }

                actualRDIRate = value;
                ActualRDIRateChanged?.Invoke(this, value);
            }
        }
        public bool IsInternalRDI
        {
            get;
            private set;
        }
        public bool IsRDIing
        {
            get { return isRDIing; }
            private set
            {
                if (isRDIing == value)
                {
                    return;
                }

                isRDIing = value;
                IsRDIingChanged?.Invoke(this, value);
            }
        }
        public double RDIRate { get; private set; } = RDIRateMin;

        /// <summary>
        /// Re-clamps RDIRate for the current image format; for example, 0.5 becomes 1.5 when the
        /// format is "raw". If polling is not already running and the remote reports that capture
        /// is active, it starts polling so this instance follows a run started elsewhere.
        /// </summary>
        public async Task GetStateAsync()
        {
            string imageFormat = await restHelper.RestGetAsync<string>("/still/imageformat");
            RDIRate = imageFormat == "raw" ? RDIRate.Clamp(RawRDIRateMin, RDIRateMax) : RDIRate.Clamp(RDIRateMin, RDIRateMax);

            if (RDIInternalActualRateTimer.Enabled)
            {
                return;
            }

            bool isRDIing = await restHelper.RestGetAsync<bool>("/still/rdi/isrdiing");
            if (isRDIing)
            {
                RDIInternalActualRateTimer.Start();
            }
        }
        /// <summary>
        /// Clamps to 0.5–10 whatever the image format; for example, 20 becomes 10. During a run,
        /// the drift timer is restarted and the history is cleared, so intervals measured at the
        /// old rate don't skew the next correction.
        /// </summary>
        public void SetRDIRate(double rate)
        {
            RDIRate = rate.Clamp(RDIRateMin, RDIRateMax);
            if (IsRDIing)
            {
                rdiDriftCompensationTimer.Stop();
                rdiTimes.Clear();
                rdiDriftCompensationTimer.Start();
            }
        }
        public async Task<string> StartInternalRDIAsync()
        {
            // The rate is sent before starting so the remote captures at the current RDIRate;
            // InvariantCulture keeps a dot as the decimal separator.
            await restHelper.RestGetAsync($"/still/rdi/rate/{RDIRate.ToString(CultureInfo.InvariantCulture)}");

            RDIInternalActualRateTimer.Interval = TimeSpan.FromSeconds(RDIRate).TotalMilliseconds;

            Task<HttpResponseMessage> requestTask = restHelper.RestGetResponseAsync("/still/rdi/startwithfeedback");

            // Races the start request against a 15-second delay; the request itself is left
            // running if the delay wins.
            if (await Task.WhenAny(requestTask, Task.Delay(TimeSpan.FromSeconds(15))) == requestTask)
            {
                HttpResponseMessage response = await requestTask;
                if (response == null)
                {
                    return "Result is null";
                }

                string stringResult = await response.Content.ReadAsStringAsync();
                // The body arrives as a quoted JSON string, so the quotes are removed before the
                // text is compared.
                stringResult = stringResult.Trim('"');

                // Only these two texts count as refusals; any other body is treated as a
                // successful start.
                if (stringResult == "Storage is full. Cannot start RDI" || stringResult == "You cannot take a still while recording 4K")
                {
                    IsRDIing = false;
                    return stringResult;
                }

                // Raised once at start; afterwards each poll tick raises it.
                RDIPictureSaved?.Invoke(this, null);

                IsInternalRDI = true;
                IsRDIing = true;
                RDIInternalActualRateTimer.Start();
                return "Success";
            }
            else
            {
                string error = "No response received within the timeout period.";
                // Stops the remote run in case it started despite not answering in time.
                StopInternalRDI();
                CaptureFailed?.Invoke(this, error);
                return error;
            }
        }
        /// <summary>
        /// The returned task completes only after the loop ends, so awaiting it blocks until
        /// StopRDI or a failure. The history, drift correction, token and counter are reset on
        /// every start.
        /// </summary>
        public async Task StartRDIAsync()
        {
            IsInternalRDI = false;
            IsRDIing = true;
            rdiTimes.Clear();
            rdiDriftCompensationTimer.Start();
            rdiDriftCompensation = DefaultDriftCompensation;
            tokenSource = new CancellationTokenSource();
            pictureCount = 0;

            while (!tokenSource.IsCancellationRequested)
            {
                // Marks the pass start so that capture and save time is deducted from the wait.
                DateTime watch = DateTime.Now;
                rdiTimes.Enqueue(DateTime.Now);
                // After more than 10 passes the save path is validated; a failure cancels the
                // token, but the current pass still runs to its end.
                if (pictureCount > QueueMaxSeconds)
                {
                    pictureCount = 0;
                    if (!picturePathService.IsPathValid(out string error))
                    {
                        tokenSource.Cancel();
                        IsRDIing = false;
                        CaptureFailed?.Invoke(this, error);
                    }
                }

                try
                {
                    (Stream Stream, bool PipelineOk) captureResult = await compositeTaker.TakePictureAsync();
                    // The flag chooses between a plain save and a save that adds EXIF data.
                    if (captureResult.PipelineOk)
                    {
                        await pictureSaver.SavePictureAsync(captureResult.Stream);
                    }
                    else
                    {
                        await pictureSaver.SavePictureAddExifAsync(captureResult.Stream);
                    }
                }
                catch (Exception ex)
                {
                    tokenSource.Cancel();
                    IsRDIing = false;
                    CaptureFailed?.Invoke(compositeTaker, "Failed to take still with message: " + ex.Message);
                }

                // Keeps only the start times from the last 10 seconds, so the measured rate
                // reflects recent passes.
                while (rdiTimes.Any() && rdiTimes.Peek() < DateTime.Now - TimeSpan.FromSeconds(RDIRateMax))
                {
                    rdiTimes.Dequeue();
                }

                // Example: RDIRate 2 s, a pass that took 0.6 s and 14 ms compensation give 1386
                // ms; a result of zero or less means no wait at all.
                TimeSpan remaining = TimeSpan.FromSeconds(RDIRate) - (DateTime.Now - watch) - rdiDriftCompensation;
                int n = (int)remaining.TotalMilliseconds;
                if (n > 0)
                {
                    await Task.Delay(n);
                }

                // Entries divided by the seconds since the oldest one; for example, 5 entries with
                // the oldest 8 s ago give 0.625 per second.
                if (rdiTimes.Any())
                {
                    TimeSpan time = DateTime.Now - rdiTimes.Peek();
                    ActualRDIRate = rdiTimes.Count / time.TotalSeconds;
                }

                pictureCount++;
            }
        }
        /// <summary>
        /// Declared async void, so callers continue before the remote stop completes, and IsRDIing
        /// and the timer change only afterwards.
        /// </summary>
        public async void StopInternalRDI()
        {
            await restHelper.RestGetAsync("/still/rdi/stop");
            IsRDIing = false;
            RDIInternalActualRateTimer.Stop();
        }
        /// <summary>
        /// The loop sees the cancellation at its next condition check, after the current pass
        /// finishes.
        /// </summary>
        public void StopRDI()
        {
            tokenSource?.Cancel();
            IsRDIing = false;
            rdiDriftCompensationTimer.Stop();
        }

        /// <summary>
        /// Works on a copy of the queue. Example: 4 start times spanning 6.3 s average 2.1 s; with
        /// RDIRate 2 that adds 0.1 s. The total is then clamped to ±RDIRate. With fewer than two
        /// times it falls back to the default.
        /// </summary>
        private void RdiDriftCompensationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            List<DateTime> rdiTimesList = rdiTimes.ToList();
            if (rdiTimesList.Count >= 2)
            {
                TimeSpan timeDiff = rdiTimesList.Last() - rdiTimesList.First();
                TimeSpan avgTime = timeDiff / (rdiTimesList.Count() - 1);
                TimeSpan compensation = avgTime - TimeSpan.FromSeconds(RDIRate);
                rdiDriftCompensation += compensation;
                rdiDriftCompensation = TimeSpan.FromSeconds(rdiDriftCompensation.TotalSeconds.Clamp(-RDIRate, RDIRate));
                return;
            }

            rdiDriftCompensation = DefaultDriftCompensation;
        }
        /// <summary>
        /// Each poll asks whether the remote is still capturing. Up to two "not running" answers
        /// are tolerated. After that, the run is restarted if this side still believes it is
        /// running, or stopped otherwise. Every other tick counts as one saved picture and copies
        /// the remote actual rate.
        /// </summary>
        private async void RdiInternalActualRateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            bool isRDIing = await restHelper.RestGetAsync<bool>("/still/rdi/isrdiing");
            if (!isRDIing)
            {
                sanityCount++;
                if (sanityCount > 2)
                {
                    if (IsRDIing)
                    {
                        StopInternalRDI();
                        await StartInternalRDIAsync();
                    }
                    else
                    {
                        StopInternalRDI();
                    }

                    return;
                }
            }

            RDIPictureSaved?.Invoke(this, null);

            // An OR, so a tolerated "not running" answer does not switch IsRDIing off.
            IsRDIing = isRDIing || IsRDIing;
            IsInternalRDI = true;
            ActualRDIRate = await restHelper.RestGetAsync<double>("/still/rdi/actualrate");
        }

        /// <summary>
        /// Static, so it is already set when the instance field initializer for
        /// rdiDriftCompensation reads it.
        /// </summary>
        private static readonly TimeSpan DefaultDriftCompensation = TimeSpan.FromMilliseconds(14);
    }
}
