namespace SymeBex.Enums
{
    /// <summary>
    /// Where a recorder is in its life: from idle through starting and recording to stopped, and
    /// transcoding a finished file.
    /// </summary>
    public enum RecordingStates
    {
        Idle,
        Initializing,
        Connected,
        Starting,
        Started,
        Recording,
        ChangingState,
        Stopped,
        Transcoding
    }
}
