namespace SoldeNia.Core.Enums
{
    /// <summary>
    /// The kind of input a channel takes its video from; None leaves the channel stopped.
    /// </summary>
    public enum InputTypes
    {
        None,
        LiveSource,
        IpCam,
        RTSP,
        Rayfin,
        ScreenCapture,
        WindowCapture,
        OneTimeStream,
        PresentationInput
    }
}
