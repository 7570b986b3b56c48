/*
 * Drives the device's internal recorder through RestHelper GET requests and tracks its state.
 * StartAsync waits for a started preview input, pushes Encoder and Resolution, starts the
 * recording, then starts two 1-second timers. isRecordingTimer polls the device for the recording
 * flag and duration, and recordingTimer adds one second locally between polls. RecordingState and
 * RecordingDuration raise their events only on change; the poll sets them through the dispatcher,
 * while the local tick sets the duration from the timer thread. StopAsync, or three failed polls,
 * reset the duration and the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection.Metadata.Ecma335;
using System.Security.Policy;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Timers;
using GalaSoft.MvvmLight;
using QRCodeDecoderLibrary;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using DravaFen.API.Models;
using SymeBex.Enums;
using SymeBex.Extensions;
using SymeBex.Interfaces;
using SymeBex.FenreRia.Interfaces;

namespace DravaFen.Features.Rayfin
{
    public class RayfinInternalRecorder : ObservableObject, IRecordingTimer
    {
        private readonly IDispatcher dispatcher;
        private readonly RestHelper restHelper;
        private string encoderValue;
        /// <summary>
        /// Polls the device every second. It runs until StopIsRecordingTimer is called while no
        /// recording is known to be started.
        /// </summary>
        private System.Timers.Timer isRecordingTimer = new System.Timers.Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
        /// <summary>
        /// Set true by a successful start and false by StopAsync, then overwritten by each poll
        /// whose body parses as a bool.
        /// </summary>
        private bool isRecordingStarted;
        private string resolution;
        private System.Timers.Timer recordingTimer = new System.Timers.Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
        private TimeSpan recordingDuration;
        private RecordingStates recordingState;
        /// <summary>
        /// Counts polls that got no response; on the third it resets to zero and forces the stopped
        /// state. A successful poll does not reset it, so the three failures need not be in a row.
        /// </summary>
        private int responseCheckCounter;
        /// <summary>
        /// Counts "not recording" readings seen while a recording is believed started, so that the
        /// first such reading can be ignored.
        /// </summary>
        private int isRecordingCounter;
        private const int StartAttempts = 3;

        public RayfinInternalRecorder(
            RestHelper restHelper,
            IEnumerable<IPreviewInput> inputs,
            IDispatcher dispatcher)
        {
            this.restHelper = restHelper;
            this.Inputs = inputs;
            this.dispatcher = dispatcher;
            isRecordingTimer.Elapsed += IsRecordingTimer_Elapsed;
            recordingTimer.Elapsed += RecordingTimer_Elapsed;
        }

        public IEnumerable<string> Encoders { get; } =
        [
            "H265",
            "H264",
        ];

        public IEnumerable<string> QualityPresets { get; } =
        [
            "4K",
            "HD",
        ];

        public event EventHandler<TimeSpan> RecordingDurationChanged;

        public event EventHandler<RecordingStates> RecordingStateChanged;

        public string Encoder
        {
            get => this.encoderValue;
            set
            {
                // Set stores the value and raises PropertyChanged only when the value differs.
                if (Set(ref encoderValue, value))
                {
                    this.encoderValue = value;
                }
            }
        }

        public string Resolution
        {
            get => this.resolution;
            set
            {
                if (Set(ref resolution, value))
                {
                    this.resolution = value;
                }
            }
        }

        [JsonIgnore]
        public IEnumerable<IPreviewInput> Inputs { get; }

        [JsonIgnore]
        public TimeSpan RecordingDuration
        {
            get => recordingDuration;
            private set
            {
                if (recordingDuration == value)
                {
                    return;
                }

                recordingDuration = value;
                RecordingDurationChanged?.Invoke(this, value);
            }
        }

        [JsonIgnore]
        public RecordingStates RecordingState
        {
            get => recordingState;
            private set
            {
                if (recordingState == value)
                {
                    return;
                }

                recordingState = value;
                RecordingStateChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// async void, so callers cannot await it and exceptions are swallowed. Encoder is read
        /// before Resolution, so a failure on the second request leaves only Encoder updated.
        /// </summary>
        public async void LoadRecordingSettings()
        {
            try
            {
                Encoder = await restHelper.RestGetAsync<string> ("recording/encoder");
                Resolution = await restHelper.RestGetAsync<string>("recording/resolution");
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns an empty string both on success and when no input is started; otherwise it
        /// returns the device's refusal text or the last exception message.
        /// </summary>
        public async Task<string> StartAsync(int attempt = 1)
        {
            var firstInput = this.Inputs.FirstOrDefault(i => i.IsStarted == true);
            // The wait happens only if some input's IsStarted is still null and none is true. It
            // polls 7 times at 250 ms, about 1.75 s; if every input reports false, it gives up at
            // once.
            if (this.Inputs.Any(i => i.IsStarted == null) && firstInput == null)
            {
                var attempts = 0;
                while ((firstInput = this.Inputs.FirstOrDefault(i => i.IsStarted == true)) == null && attempts < 7)
                {
                    await Task.Delay(250);
                    attempts++;
                }
            }

            if (firstInput == null)
            {
                return string.Empty;
            }

            // The state becomes Starting before any request is sent, so listeners see the
            // transition even if the start fails.
            this.RecordingState = RecordingStates.Starting;

            try
            {
                await restHelper.RestGetAsync("recording/encoder/" + this.Encoder);
                await restHelper.RestGetAsync("recording/preset/" + this.Resolution);
                var content = await (await restHelper.RestGetResponseAsync("recording/startwithfeedback")).Content.ReadAsStringAsync();
                // Only these two exact refusal texts count as failure; any other response body is
                // treated as a started recording.
                if (content.Contains("Storage is full. Cannot record any more videos") || content.Contains("Cannot start recording while RDI is in progress"))
                {
                    this.RecordingState = RecordingStates.Stopped;
                    return content;
                }

                recordingTimer.Start();
                isRecordingTimer.Start();
                this.RecordingState = RecordingStates.Started;
                isRecordingStarted = true;
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Any failure stops, waits 3 seconds and retries, up to StartAttempts starts in
                // all; after the last, the recording stays stopped and the failure is returned.
                _ = this.StopAsync();
                if (attempt >= StartAttempts)
                {
                    this.RecordingState = RecordingStates.Stopped;
                    return ex.Message;
                }
                await Task.Delay(3000);
                return await this.StartAsync(attempt + 1);
            }
        }

        /// <summary>
        /// Starts polling without sending a start request; the poll then sets the state and
        /// duration from what the device reports.
        /// </summary>
        public void StartIsRecordingTimer()
        {
            isRecordingTimer.Start();
        }

        /// <summary>
        /// Listeners see the state go to Starting and then Stopped. The duration is reset through
        /// the field, so RecordingDurationChanged is not raised. If the stop request throws, the
        /// state stays Starting and isRecordingStarted stays true.
        /// </summary>
        public async Task StopAsync()
        {
            this.RecordingState = RecordingStates.Starting;
            this.recordingTimer.Stop();
            this.recordingDuration = TimeSpan.Zero;
            await restHelper.RestGetAsync("recording/stop");
            this.RecordingState = RecordingStates.Stopped;
            this.isRecordingStarted = false;
        }

        /// <summary>
        /// Polling stops only when no recording is known to be started; otherwise the call does
        /// nothing.
        /// </summary>
        public async void StopIsRecordingTimer()
        {
            if (!isRecordingStarted)
            {
                this.isRecordingTimer.Stop();
            }
        }

        private async void IsRecordingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            HttpResponseMessage response = null;
            try
            {
                response = await restHelper.RestGetResponseAsync("recording/isrecording");
            }
            catch(Exception ex)
            {
            }

            // After the third missing response the state is forced to Stopped. If
            // isRecordingStarted is still true at that point, StopIsRecordingTimer leaves polling
            // running.
            if (response is null)
            {
                responseCheckCounter++;
                if (responseCheckCounter >= 3)
                {
                    responseCheckCounter = 0;
                    this.recordingDuration = TimeSpan.Zero;
                    this.recordingTimer.Stop();
                    this.RecordingState = RecordingStates.Stopped;
                    this.StopIsRecordingTimer();
                }

                return;
            }

            if (bool.TryParse(await response.Content.ReadAsStringAsync(), out var isRecordingBool))
            {
                // Debounce: the first "false" while started waits 500 ms and returns without
                // changing anything. The next "false" resets the counter and is accepted, so with
                // 1 s ticks a stop is reported about one tick later.
                if (this.isRecordingStarted && isRecordingBool == false)
                {
                    isRecordingCounter++;
                    await Task.Delay(500);
                    if (isRecordingCounter <= 1)
                    {
                        return;
                    }

                    isRecordingCounter = 0;
                }

                isRecordingStarted = isRecordingBool;
                // Setting the state through the dispatcher makes RecordingStateChanged handlers
                // run on the dispatcher thread.
                dispatcher.Invoke(() => this.RecordingState = isRecordingBool ? RecordingStates.Started : RecordingStates.Stopped);
            }

            // Local ticking stops whenever the device does not report an active recording,
            // including when the body does not parse.
            if (this.RecordingState != RecordingStates.Started)
            {
                recordingTimer.Stop();
                return;
            }

            // As with the isrecording poll, exceptions from this request are caught, since the
            // handler is async void and runs on the timer thread.
            HttpResponseMessage durationResponse = null;
            try
            {
                durationResponse = await restHelper.RestGetResponseAsync("recording/duration");
            }
            catch (Exception ex)
            {
            }

            if (durationResponse == null)
            {
                return;
            }

            // Each poll replaces the locally counted duration with the device's value, so drift
            // from the 1 s ticks is corrected every second.
            if (TimeSpan.TryParse(await durationResponse.Content.ReadAsStringAsync(), out var durationTimeSpan))
            {
                dispatcher.Invoke(() => this.RecordingDuration = durationTimeSpan);
            }

            // This restarts local ticking after a poll has set the state to Started, for example
            // when polling began through StartIsRecordingTimer.
            if (!recordingTimer.Enabled)
            {
                recordingTimer.Start();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so RecordingDurationChanged raised from here fires off the
        /// dispatcher, unlike the one raised from the poll.
        /// </summary>
        private void RecordingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.RecordingDuration = this.RecordingDuration.Add(TimeSpan.FromSeconds(1));
        }
    }
}
