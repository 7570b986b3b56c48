/*
 * Merges several recording timers into one: whatever duration any inner timer reports becomes this
 * timer's duration. A change is then raised through both PropertyChanged and
 * RecordingDurationChanged.
 */
using GalaSoft.MvvmLight;
using SymeBex.Interfaces;
using System;

namespace DravaFen.Features.Recording
{
    public class CompositeRecordingTimer : ObservableObject, IRecordingTimer
    {
        private TimeSpan recordingDuration;

        public CompositeRecordingTimer(params IRecordingTimer[] recordingTimers)
        {
            foreach (var timer in recordingTimers)
            {
                // The last inner timer to report sets the value. A report equal to the current
                // value raises nothing.
                timer.RecordingDurationChanged += (s, e) =>
                {
                    RecordingDuration = e;
                };
            }
        }

        public event EventHandler<TimeSpan> RecordingDurationChanged;

        public TimeSpan RecordingDuration
        {
            get => recordingDuration;
            private set
            {
                if (!Set(nameof(RecordingDuration), ref recordingDuration, value))
                {
                    return;
                }
                RecordingDurationChanged?.Invoke(this, recordingDuration);
            }
        }
    }
}
