using System;

namespace SymeBex.Interfaces
{
    /// <summary>
    /// Anything that times a recording and reports each change of its running duration.
    /// </summary>
    public interface IRecordingTimer
    {
        event EventHandler<TimeSpan> RecordingDurationChanged;
    }
}
