// Stand-in for the video engine's COM interop library (MPLATFORMLib): the interfaces that the program
// casts objects to.
namespace MPLATFORMLib
{
    public interface IMObject
    {
        void ObjectNameGet(out string pbsName);
        void ObjectStateGet(out eMState peState);
        void ObjectFrameGet(out MFrame ppFrame, string bsProps);
        void ObjectClose();
    }

    public interface IMProps
    {
        void PropsGet(string bsName, out string pbsValue);
    }

    public interface IMFormat
    {
        void FormatVideoGet(eMFormatType eType, out M_VID_PROPS pVidProps, out int pnIndex, out string pbsName);
        void FormatVideoSet(eMFormatType eType, ref M_VID_PROPS pVidProps);
    }

    public interface IMPlugins
    {
        void PluginsAdd(object pPlugin, int nPosition);
        void PluginsRemove(object pPlugin);
        /// <summary>
        /// A negative position moves the plugin to the end of the chain.
        /// </summary>
        void PluginsReorder(object pPlugin, int nPosition);
    }

    public interface IMAudio
    {
        void AudioTracksGetCount(out int pnCount);
        void AudioTrackGetByIndex(int nIndex, out string pbsName, out IMAudioTrack ppTrack);
    }

    public interface IMAudioTrack
    {
        void TrackLoudnessGet(out int pnChannels, out M_LOUDNESS pLoudness);
        void TrackChannelsGet(out int pnSourceChannels, out string pbsChannelsMap, out int pnChannels);
    }

    public interface IMElements
    {
        void ElementsAdd(string bsID, string bsType, string bsAttributes, out MElement ppElement, double dblTimeForChange = 0);
    }

    /// <summary>
    /// Attributes of a writer configuration; the program only receives it.
    /// </summary>
    public interface IMAttributes
    {
    }
}
