/*
 * Reports whether the System event log holds any entry written after 23:59:59 on the threshold's
 * date; a 14:00 threshold compares against that same day's end.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace DravaFen
{
    class ClockManipulationDetector
    {
        public static bool WasClockManipulated(DateTime thresholdTime)
        {
            DateTime compareTime = new DateTime(thresholdTime.Year, thresholdTime.Month, thresholdTime.Day, 23, 59, 59);
            var eventLog = new EventLog("system"); // Specify log = system

            // Returns at the first entry found; the time of day in thresholdTime is ignored.
            foreach (var e in eventLog.Entries.Cast<EventLogEntry>().Where(e => e.TimeWritten > compareTime))
                return true;

            return false;
        }
    }
}
