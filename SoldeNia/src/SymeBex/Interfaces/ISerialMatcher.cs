namespace SymeBex.Interfaces
{
    /// <summary>
    /// A matcher of the lines that come in from a serial link; the overlays hand it on in
    /// MatcherCreatedEventArgs.
    /// </summary>
    public interface ISerialMatcher : IMatcher
    {
    }
}
