namespace SoldeNia.Core.Enums
{
    /// <summary>
    /// The transport an RTSP input is asked to use; None leaves the choice to the stream.
    /// </summary>
    public enum CommunicationProtocols
    {
        None,
        TCP,
        UDP
    }
}
