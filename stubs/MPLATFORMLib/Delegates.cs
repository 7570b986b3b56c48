// Stand-in for the video engine's COM interop library (MPLATFORMLib): the event signatures of the
// engine objects. The stand-in objects start, stop and process nothing by themselves, so they raise
// none of these events.
namespace MPLATFORMLib
{
    /// <summary>
    /// An event of an engine object: channel, event name, event parameter and an attached object.
    /// </summary>
    public delegate void MEventHandler(string bsChannelID, string bsEventName, string bsEventParam, object pEventObject);

    /// <summary>
    /// A frame passing through an engine object.
    /// </summary>
    public delegate void MFrameHandler(string bsChannelID, object pMFrame);
}
