/*
 * Receives a WebRTC stream through a live device. The address is split into signaling server, room
 * and target peer, and the device is configured and started with retries. After each successful
 * start, a restart watch waits WaitForSignal; if no signal arrived, it closes and restarts,
 * lengthening the wait by one second each round up to 30 seconds, and then raises HardReset. The
 * engine's "no_signal" events drive HasSignal, Connected, Disconnected and SignalLost. StopAsync
 * sets IsStarted to false, which ends both the retry loop and the restart watch.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DravaFen.Services;
using MPLATFORMLib;
using SoldeNia.Standard.Enum;
using SymeBex.Extensions;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Helpers;
using SymeBex.FenreRia.Interfaces;

namespace SymeBex.FenreRia.Models
{
    public class FenreRiaWebRTCInput : MLiveClass, IStreamInput, IPreviewInput
    {
        /// <summary>
        /// WaitForSignal is restored to this value whenever the signal returns.
        /// </summary>
        private readonly TimeSpan defaultWaitForSignal = TimeSpan.FromSeconds(5);
        private readonly ILogger logger;
        /// <summary>
        /// Once the wait has grown to this value, a missed signal raises HardReset instead of
        /// restarting.
        /// </summary>
        private readonly TimeSpan maxWaitForSignal = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Set by TryStartAsync, so the parameterless StartAsync and the restarts reuse the last
        /// address, and log lines name it.
        /// </summary>
        private string address;

        private bool? isStarted = new bool?();

        /// <summary>
        /// Counts failed start attempts in a row and persists across calls. It is reset to 0 after
        /// a success or a hard reset.
        /// </summary>
        private int retryCount;

        /// <summary>
        /// Each channel's input logs to a file of its own, e.g. channel 2 to
        /// ./log/FenreRiaWebRTCInput2.log.
        /// </summary>
        public FenreRiaWebRTCInput(int channelIndex)
        {
            logger = new FileLoggingService(new FileInfo($"./log/FenreRiaWebRTCInput{channelIndex}.log"), true);
            // Engine events feed HasSignal and the connection events, so the subscription is made
            // before any start.
            OnEventSafe += FenreRiaSource_OnEventSafe;
        }

        public event EventHandler Connected;
        
        public event EventHandler Disconnected;

        public event EventHandler HardReset;

        public event EventHandler<bool?> IsStartedChanged;

        public event EventHandler<Size> ResolutionChanged;

        public event EventHandler SignalLost;

        public bool HasSignal { get; private set; }

        public bool? IsStarted
        {
            get
            {
                return isStarted;
            }
            set
            {
                if (isStarted == value)
                {
                    return;
                }

                isStarted = value;
                IsStartedChanged?.Invoke(this, isStarted);
            }
        }

        public TransmissionTypes TransmissionType { get { return TransmissionTypes.Stream; } }

        /// <summary>
        /// This starts at TimeSpan.Zero, not at the 5-second default, until the first "no_signal"
        /// false event sets it.
        /// </summary>
        public TimeSpan WaitForSignal { get; set; }

        public string GetAddress()
        {
            return address;
        }

        public MFrame GetFrame()
        {
            MFrame value = null;
            try
            {
                // Any failure to fetch a frame returns null.
                ObjectFrameGet(ref value, string.Empty);
            }
            catch
            { }
            return value;
        }

        public IMObject GetMObject() 
        { 
            return this; 
        }

        public string GetName()
        {
            ObjectNameGet(out string value);
            return value;
        }

        public Size GetResolution()
        {
            // Reads the defined format, which LockResolution writes.
            FormatVideoGet(eMFormatType.M_FMT_DEFINED, out M_VID_PROPS value, out _, out _);
            return new Size(value.nWidth, value.nHeight);
        }

        public void LockResolution(Size resolution)
        {
            // The current output properties serve as the base, so only width and height differ in
            // the defined format that is written.
            FormatVideoGet(eMFormatType.M_FMT_OUTPUT, out M_VID_PROPS pVideoProps, out _, out _);
            pVideoProps.nWidth = resolution.Width;
            pVideoProps.nHeight = resolution.Height;

            FormatVideoSet(eMFormatType.M_FMT_DEFINED, ref pVideoProps);
        }

        public Task StartAsync()
        {
            // With no address set yet, this throws ArgumentException.
            return StartAsync(address);
        }

        public async Task StartAsync(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                throw new ArgumentException($"'{nameof(address)}' cannot be null or empty.", nameof(address));
            }

            logger.LogAsync("Connecting to " + address);

            // Set before the loop, so a StopAsync during retries sets false and ends the loop.
            IsStarted = true;
            while(!await TryStartAsync(address) && IsStarted != false)
            {
                // While retryCount is 0 to 9, a failed attempt is logged and retried after 500 ms.
                // The eleventh failure in a row takes the else branch and logs count 0.
                if (retryCount < 10)
                {
                    logger.LogAsync($"Failed to connected to {address} {retryCount++}, trying again.");
                    await Task.Delay(500);
                }
                else
                {
                    retryCount = 0;
                    logger.LogAsync($"Failed to connected to {address} {retryCount++}, hard reset.");
                    HardReset?.Invoke(this, EventArgs.Empty);
                    return;
                }
            } 
            retryCount = 0;
            // Not awaited: the signal watch runs on its own after StartAsync returns. If the loop
            // ended because of a stop, the watch sees IsStarted false and does nothing.
            RestartIfNoVideo();
        }

        public async Task StopAsync()
        {
            await Task.Run(() =>
            {
                logger.LogAsync(address + " stopped");
                // Cleared before closing, so the retry loop and the restart watch see the stop
                // even if the close throws.
                IsStarted = false;
                try
                {
                    logger.LogAsync(address + " trying to close");
                    ObjectClose();
                    logger.LogAsync(address + " closed");
                }
                catch (Exception e)
                {
                    logger.LogAsync(address + " close failed");
                    logger.LogAsync($"WebRTC input experienced a problem stopping: {e.Message} {e.InnerException?.Message ?? "no inner"}");
                }
            });
        }

        #region Private Methods
        private async Task RestartIfNoVideo()
        {
            await Task.Run(async () =>
            {
                logger.LogAsync($"Wait for {WaitForSignal.TotalSeconds} secs to see if you get signal");
                await Task.Delay(WaitForSignal);

                if(HasSignal || IsStarted == false)
                {
                    logger.LogAsync(address + " you have video OR you've stopped, don't try to start again");
                    logger.LogAsync($"{address} HasSignal {HasSignal} IsStarted {IsStarted.GetValueOrDefault()}"); 
                }
                else
                {
                    logger.LogAsync(address + " doesn't have signal try to start again, try waiting longer next time?");
                    ObjectClose();
                    logger.LogAsync(address + " closed");

                    // Each miss adds one second. Starting from 5 s, 25 restarts bring the wait to
                    // 30 s, and the next miss raises HardReset instead.
                    if (WaitForSignal < maxWaitForSignal)
                    {
                        WaitForSignal += TimeSpan.FromSeconds(1);
                    }
                    else
                    {
                        logger.LogAsync(address + " has reached the max wait. Time to hard reset");
                        HardReset?.Invoke(this, EventArgs.Empty);
                        return;
                    }

                    // The restart is not awaited. It reuses the address field, and its own watch
                    // runs the next round.
                    StartAsync();
                }

            });
        }

        private void FenreRiaSource_OnEventSafe(string bsChannelID, string bsEventName, string bsEventParam, object pEventObject)
        {
            // A format change reports the new source resolution and skips the logging and signal
            // handling below.
            if(bsEventName == "format_changed")
            {
                FormatVideoGet(eMFormatType.M_FMT_SOURCE, out M_VID_PROPS sourceProps, out _, out _);
                ResolutionChanged?.Invoke(this, new Size(sourceProps.nWidth, sourceProps.nHeight));
                return;
            }

            logger.LogAsync($"{address} {bsChannelID} {bsEventName} {bsEventParam}");

            if (bsEventName == "no_signal")
            {
                if (bsEventParam == "true")
                {
                    logger.LogAsync($"{address} doesn't have a signal");
                    // Disconnected and a new restart watch fire only when a signal was present
                    // before, so repeated "true" events do not start extra watches.
                    if (HasSignal)
                    {
                        logger.LogAsync($"{address} had a signal and is now disconnected");
                        Disconnected?.Invoke(this, EventArgs.Empty);
                        RestartIfNoVideo();
                    }
                    // SignalLost fires on every "true" event, even when no signal was ever seen.
                    SignalLost?.Invoke(this, EventArgs.Empty);
                    HasSignal = false;
                }
                else if (bsEventParam == "false")
                {
                    // Regaining the signal resets the lengthened wait back to 5 seconds.
                    WaitForSignal = defaultWaitForSignal;
                    logger.LogAsync($"{address} has a signal");
                    HasSignal = true;
                    Connected?.Invoke(this, EventArgs.Empty);
                }
            }

            Helpers.Helpers.ReleaseComObj(pEventObject);
        }

        private async Task<bool> TryStartAsync(string address)
        {
            logger.LogAsync(address + " is trying to start");

            this.address = address;

            var parts = address.Split('/');

            var strTargetPeerId = parts[4];

            var strRoom = parts[3];

            var strSignalingServer = parts[0] + "//" + parts[2];

            return await Task.Run(async () => 
            {
                try
                {
                    // The room is appended to the signaling server in the device parameter, and
                    // the target peer is chosen as the line-in.
                    DeviceSet("video", "WebRTC", $"signaling_server={strSignalingServer}/{strRoom}");
                    DeviceSet("video::line-in", strTargetPeerId, string.Empty);
                    
                    ObjectStart(null);
                    logger.LogAsync(address + " started");
                    return true;
                }
                catch(COMException e)
                {
                   logger.LogAsync($"{address} failed to start {e.Message} {e.InnerException?.Message ?? string.Empty}");
                   return false;
                }
            });
        } 
        #endregion
    }
}
