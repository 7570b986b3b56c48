namespace SymeBex.FenreRia.Enums
{
    //Enumeration of SoldeNiaPlayer states
    public enum SoldeNiaPlayerState
    {
        /// <summary>
        /// Playing is the default value, 0, so an unset field reads as Playing.
        /// </summary>
        Playing,
        Stopped,
        Paused,
        Suspended
    }
}
