/*
 * Plays a media file or network address through the player and exposes it as a stream input.
 * StartAsync with an address sets the name with its properties, may define the output frame rate
 * and pixel format, starts file playback, and then starts the object, which sets IsStarted.
 * StopAsync closes the object and clears IsStarted. The player's "start" and "connect" events
 * become Connected and Disconnected, and every event is logged. The class also reports the video
 * buffer, the output format, and which hardware decoders the machine offers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using MPLATFORMLib;
using Newtonsoft.Json;
using SoldeNia.Standard.Enum;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Helpers;
using SymeBex.FenreRia.Interfaces;

namespace SymeBex.FenreRia.Models
{
    public partial class SoldeNiaFileClass
        :
            MFileClass,
            IFileClass,
            IPreviewInput,
            IStreamInput
    {
        private readonly ILogger logger;

        /// <summary>
        /// Null until the first start or stop.
        /// </summary>
        private bool? isStarted = new bool?();

        public SoldeNiaFileClass()
            : this((ILogger) new DebugLogger())
        {

        }

        /// <summary>
        /// The logger takes the start steps and the player's events.
        /// </summary>
        public SoldeNiaFileClass(ILogger logger)
        {
            this.logger = logger;
            OnEventSafe += SoldeNiaFileClass_OnEventSafe;
        }

        public event EventHandler Connected;
        
        public event EventHandler Disconnected;

        public event EventHandler HardReset;

        public event EventHandler<bool?> IsStartedChanged;

        public event EventHandler<Size> ResolutionChanged;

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

        public bool HasSignal { get; private set; }

        /// <summary>
        /// Holds the properties string passed to the last StartAsync with an address.
        /// </summary>
        public string Parameters { get; private set; }

        public TransmissionTypes TransmissionType { get; }

        public string GetAddress()
        {
            FileNameGet(out string value);
            return value;
        }

        public double GetBuffer()
        {
            PropsGet("file::buffer.video", out string value);
            // A missing or unparsable value leaves the result at 0. Parsing uses the invariant
            // culture, so "1.5" is read the same on any locale.
            double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result);

            return result;
        }

        public IEnumerable<string> GetFilteredDecoders()
        {
            // Each call to the enumeration probes the hardware again.
            bool nvidiaFlag = DecoderHelper.CanNvidiaDecodeH264();
            bool nvidiaHEVCFlag = DecoderHelper.CanNvidiaDecodeH265();
            bool quickSyncFlag = DecoderHelper.CanQuicksyncDecodeH264();
            bool quickSyncHEVCFlag = DecoderHelper.CanQuicksyncDecodeH265();

            // Both codecs give "Nvidia", and H264 alone gives the labelled variant. H265 without
            // H264 lists nothing. QuickSync is handled the same way, and "CPU" always comes last:
            // for example, "Nvidia", "CPU".
            if(nvidiaFlag && nvidiaHEVCFlag)
            {
                yield return "Nvidia";
            } 
            else if (nvidiaFlag)
            {
                yield return "Nvidia (H264 only)";
            }

            if (quickSyncFlag && quickSyncHEVCFlag)
            {
                yield return "QuickSync";
            }
            else if (quickSyncFlag)
            {
                yield return "QuickSync (H264 only)";
            }

            yield return "CPU";
        }

        /// <summary>
        /// The named video formats the player offers for its output, in the player's order.
        /// </summary>
        public IEnumerable<eMVideoFormat> GetPreferredResolutions()
        {
            FormatVideoGetCount(eMFormatType.M_FMT_OUTPUT, out int count);
            for (int i = 0; i < count; i++)
            {
                FormatVideoGetByIndex(eMFormatType.M_FMT_OUTPUT, i, out M_VID_PROPS props, out _);
                yield return props.eVideoFormat;
            }
        }

        public MPLATFORMLib.MFrame GetFrame()
        {
            ObjectFrameGet(out MPLATFORMLib.MFrame value, string.Empty);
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
            FormatVideoGet(eMFormatType.M_FMT_OUTPUT, out M_VID_PROPS value, out _, out _);
            return new Size(value.nWidth, value.nHeight);
        }

        public double GetFramerate()
        {
            FormatVideoGet(eMFormatType.M_FMT_OUTPUT, out M_VID_PROPS value, out _, out _);
            return value.dblRate;
        }

        public void LockResolution(Size resolution)
        {
        }

        public async Task StartAsync()
        {
            await Task.Run(async () =>
            {
                // The address is read back from the player for the log lines, so it is whatever
                // FileNameSet last set.
                var mediaAddress = GetAddress();
                await logger?.LogAsync("Starting: " + mediaAddress);
                ObjectStart(null);
                await logger?.LogAsync("Started: " + mediaAddress);
                // Set only after ObjectStart returns. An exception leaves IsStarted unchanged and
                // faults the task.
                IsStarted = true;
            });
        }

        public Task StartAsync(string address)
        {
            return StartAsync(address, string.Empty);
        }

        public Task StartAsync(string address, string properties, double fps = 0, eMFCC pixelFormat = 0)
        {
            if (string.IsNullOrEmpty(address))
            {
                throw new ArgumentException($"'{nameof(address)}' cannot be null or empty.", nameof(address));
            }

            // Stored before the work runs, so it holds even if the start fails.
            Parameters = properties;
            return Task.Run(async () =>
            {
                await logger?.LogAsync("Setting name: " + address);
                FileNameSet(address, properties);
                await logger?.LogAsync("File play start: " +GetAddress());
                try
                {
                    // A value of 0 means the player's own frame rate or pixel format is kept.
                    if(fps != 0 || pixelFormat != 0)
                    {
                        // The current output properties are read first and the object is closed
                        // before the changed format is defined.
                        FormatVideoGet(eMFormatType.M_FMT_OUTPUT, out M_VID_PROPS pVideoProps, out _, out _);
                        ObjectClose();
                        if(fps != 0)
                        {
                            pVideoProps.dblRate = fps;
                        }

                        if(pixelFormat != 0)
                        {
                            pVideoProps.fccType = pixelFormat;
                        }

                        // The named format field is zeroed, while the other fields keep the
                        // output's values plus any overrides.
                        pVideoProps.eVideoFormat = 0;

                        FormatVideoSet(eMFormatType.M_FMT_DEFINED, ref pVideoProps);
                    }

                    // File playback starts before the parameterless StartAsync calls ObjectStart.
                    FilePlayStart();
                }
                catch (Exception e)
                {
                    await logger?.LogAsync("FilePlayStart failed: " + e.Message + e.InnerException?.Message);
                    throw e;
                }
                await logger?.LogAsync("Startingasync: " + GetAddress());
                await StartAsync();
 
            });
        }
        
        public Task StopAsync()
        {
            return Task.Run(() =>
            {
                // An exception from ObjectClose faults the task and leaves IsStarted unchanged.
                ObjectClose();
                IsStarted = false;
            });
        }

        private async void SoldeNiaFileClass_OnEventSafe(string bsChannelID, string bsEventName, string bsEventParam, object pEventObject)
        {
            var sub = $"Information FileClass {bsChannelID} {bsEventName} {bsEventParam}";

            await logger?.LogAsync(sub);

            // "start" always counts as connected. For "connect", only the parameter "true" means
            // connected, and any other value means disconnected.
            switch (bsEventName)
            {
                case "start":
                    {
                        Connected?.Invoke(this, EventArgs.Empty);
                        break;
                    }
                case "connect":
                    {
                        if (bsEventParam == "true")
                        {
                            Connected?.Invoke(this, EventArgs.Empty);
                        }
                        else
                        {
                            Disconnected?.Invoke(this, EventArgs.Empty);
                        }

                        break;
                    }
            }

            // The event object is released after every event, whatever its name.
            Helpers.Helpers.ReleaseComObj(pEventObject);
        }
    }
}
