namespace SoldeNia.Standard.Enum
{
    /// <summary>
    /// How a stream travels: the kinds of input (a LAN camera, a capture card, a network stream,
    /// RTSP, SRT listener or caller, publish/subscribe) and of output (WebRTC).
    /// </summary>
    public enum TransmissionTypes
    {
        LAN,
        MCard,
        Stream,
        RTSP,
        SRT,
        SRTCaller,
        AVPubSubPushPull,
        OUT_WEBRTC
    }
}
