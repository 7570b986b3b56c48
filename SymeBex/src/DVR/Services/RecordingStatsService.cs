/*
 * Polls an MWriterClass once a second while the writer is recording and publishes its figures.
 * Each tick reports the total recording time, the buffered frame count and the length of the last
 * video. The timer starts on the writer's "start" event and stops on "stop". It also stops itself
 * when the buffered count reaches the writer.buffers limit, and it does not restart until the next
 * "start" event.
 */
using System;
using System.Globalization;
using System.Timers;
using MPLATFORMLib;
using SymeBex.Interfaces;
using Timer = System.Timers.Timer;

namespace SymeBex.DVR.Services
{
    public class RecordingStatsService : IRecordingTimer
    {
        private readonly Timer timer;
        private readonly MWriterClass writer;

        /// <summary>
        /// This is the last buffered count that was read. The Buffer setter compares against it, so
        /// BufferChanged fires only when the count actually changes.
        /// </summary>
        private int buffer;

        /// <summary>
        /// This holds the previous raw "stat::video_time" string. It is updated on each tick when
        /// the string differs from the stored one, and nothing else reads it.
        /// </summary>
        private string previousTime;

        private TimeSpan recordingDuration;

        /// <summary>
        /// Reads the writer's statistics once a second while it records; the writer's own start and
        /// stop events turn the polling on and off.
        /// </summary>
        public RecordingStatsService(MWriterClass writer)
        {
            this.writer = writer;

            timer = new Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
            timer.Elapsed += Timer_Elapsed;

            writer.OnEventSafe += MWriter_OnEventSafe;
        }

        public event EventHandler<int> BufferChanged;

        public event EventHandler BufferExceeded;

        public event EventHandler<TimeSpan> RecordingDurationChanged;

        public event EventHandler RecordingError;

        /// <summary>
        /// Private setter: an equal value returns early, so listeners see one event per change, not
        /// one per tick.
        /// </summary>
        public int Buffer
        {
            get => buffer;
            private set
            {
                if (buffer == value)
                    return;
                buffer = value;
                BufferChanged?.Invoke(this, buffer);
            }
        }

        public int DroppedFrames { get; private set; }

        public TimeSpan RecordingDuration
        {
            get => recordingDuration;
            private set
            {
                if (recordingDuration.Equals(value))
                    return;
                recordingDuration = value;
                RecordingDurationChanged?.Invoke(this, recordingDuration);
            }
        }

        public TimeSpan VideoLength { get; private set; }

        /// <summary>
        /// Reads the "writer.buffers" property as an integer. int.Parse throws if the property text
        /// is not a whole number.
        /// </summary>
        public int GetMaxBuffer()
        {
            writer.PropsGet("writer.buffers", out var buffers);
            return int.Parse(buffers);
        }

        /// <summary>
        /// Writes the limit back as text. The next tick compares the buffered count against this
        /// new value.
        /// </summary>
        public void SetMaxBuffer(int maxBuffer) => writer.PropsSet("writer.buffers", maxBuffer.ToString());

        /// <summary>
        /// Only "start" and "stop" are handled. Every other writer event leaves the polling as it
        /// is.
        /// </summary>
        private void MWriter_OnEventSafe(string bsChannelID, string bsEventName, string bsEventParam, object pEventObject)
        {
            switch (bsEventName)
            {
                case "start":
                    timer.Start();
                    break;

                case "stop":
                    timer.Stop();
                    break;
            }
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread, so the change events raised here do not arrive on
        /// the UI thread.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            writer.ObjectStateGet(out MPLATFORMLib.eMState state);
            // If the writer is in any state other than State_Started, the tick reads nothing and
            // leaves every value unchanged.
            if (state != eMState.State_Started) return;

            writer.PropsGet("stat::writer_config", out _);
            writer.PropsGet("stat::video_time", out var currentTimedRaw);
            writer.PropsGet("stat::last::video_len", out var currentVideoLenRaw);
            writer.PropsGet("stat::total::video_time", out var totalLinearTimeRaw);
            writer.PropsGet("stat::total::video_len", out var totalVideoLenRaw);
            writer.PropsGet("stat::total::fps", out var actualFps);
            writer.PropsGet("stat::total::frames", out var totalFrameCounter);
            writer.PropsGet("stat::vt_sync", out var ptsSync);
            writer.PropsGet("stat::total::frames_dropped", out var dropped);
            writer.PropsGet("stat::skipped", out var descarded);
            writer.PropsGet("stat::dups", out var duplicated);
            writer.PropsGet("stat::buffered", out var buffered);

            if (previousTime != currentTimedRaw)
            {
                previousTime = currentTimedRaw;
            }

            // "stat::total::video_time" is read in seconds with the invariant culture. For
            // example, "125.5" becomes 00:02:05.5. Text that does not parse leaves
            // RecordingDuration unchanged.
            if (double.TryParse(totalLinearTimeRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out var videoLenSeconds))
            {
                RecordingDuration = TimeSpan.FromSeconds(videoLenSeconds);
            }

            // If "stat::buffered" does not parse as an integer, newBuffer is 0, so Buffer is
            // reported as 0 for that tick.
            int.TryParse(buffered, out var newBuffer);
            Buffer = newBuffer;
            // For example, with 50 frames buffered and a limit of 50, polling stops before
            // BufferExceeded is raised, so handlers get a single notice.
            if (newBuffer >= GetMaxBuffer())
            {
                timer.Stop();
                BufferExceeded?.Invoke(this, EventArgs.Empty);
            }

            // Parsed with invariant culture, like the total time above.
            if (double.TryParse(currentVideoLenRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out var lastVideoLen))
            {
                VideoLength = TimeSpan.FromSeconds(lastVideoLen);
            }
        }
    }
}
