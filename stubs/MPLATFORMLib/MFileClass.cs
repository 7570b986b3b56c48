// Stand-in for the video engine's COM interop library (MPLATFORMLib): the file and network stream
// player. It keeps the file name, formats, properties, plugins, name and play state that it is given;
// it opens and decodes nothing.
using System;

namespace MPLATFORMLib
{
    public class MFileClass : IMObject, IMProps, IMFormat, IMPlugins, IMAudio
    {
        private readonly MObjectCore core = new MObjectCore();
        private string fileName;

        public event MEventHandler OnEventSafe;

        public void FileNameSet(string bsPath, string bsProps)
        {
            fileName = bsPath;
        }

        public void FileNameGet(out string pbsPath)
        {
            pbsPath = fileName;
        }

        public void FilePlayStart()
        {
            core.State = eMState.eMS_Running;
        }

        public void FilePlayStop(double dblDelay)
        {
            core.State = eMState.eMS_Stopped;
        }

        /// <summary>
        /// Nothing is opened, so the position is 0.
        /// </summary>
        public void FileStateGet(out eMState peState, out double pdblPos)
        {
            peState = core.State;
            pdblPos = 0;
        }

        public void FileFrameGet(double dblPos, int nFlags, ref MFrame ppFrame)
        {
            ppFrame = core.FrameGet();
        }

        public void FormatVideoGet(eMFormatType eType, out M_VID_PROPS pVidProps, out int pnIndex, out string pbsName)
        {
            pVidProps = core.VideoGet(eType);
            pnIndex = -1;
            pbsName = null;
        }

        public void FormatVideoSet(eMFormatType eType, ref M_VID_PROPS pVidProps)
        {
            core.VideoSet(eType, pVidProps);
        }

        /// <summary>
        /// Nothing is opened, so no formats are listed.
        /// </summary>
        public void FormatVideoGetCount(eMFormatType eType, out int pnCount)
        {
            pnCount = 0;
        }

        public void FormatVideoGetByIndex(eMFormatType eType, int nIndex, out M_VID_PROPS pVidProps, out string pbsName)
        {
            throw new ArgumentOutOfRangeException(nameof(nIndex), "No formats are listed.");
        }

        public void FormatAudioGet(eMFormatType eType, ref M_AUD_PROPS pAudProps, ref int pnIndex, ref string pbsName)
        {
            pAudProps = core.AudioGet(eType);
            pnIndex = -1;
            pbsName = null;
        }

        public void FormatAudioSet(eMFormatType eType, ref M_AUD_PROPS pAudProps)
        {
            core.AudioSet(eType, pAudProps);
        }

        public void ObjectStart(object pSource)
        {
            core.Start(pSource);
        }

        public void ObjectClose()
        {
            core.Close();
        }

        public void ObjectNameGet(out string pbsName)
        {
            pbsName = core.Name;
        }

        public void ObjectNameSet(string bsName)
        {
            core.Name = bsName;
        }

        public void ObjectStateGet(ref eMState peState)
        {
            peState = core.State;
        }

        /// <summary>
        /// Callers read the state by ref on the class and by out through IMObject.
        /// </summary>
        void IMObject.ObjectStateGet(out eMState peState)
        {
            peState = core.State;
        }

        public void ObjectFrameGet(out MFrame ppFrame, string bsProps)
        {
            ppFrame = core.FrameGet();
        }

        public void PropsGet(string bsName, out string pbsValue)
        {
            pbsValue = core.PropsGet(bsName);
        }

        public void PropsSet(string bsName, string bsValue)
        {
            core.PropsSet(bsName, bsValue);
        }

        /// <summary>
        /// Counts the properties set directly under the node, e.g. "file::info::x" under "file::info".
        /// </summary>
        public void PropsGetCount(string bsNode, out int pnCount)
        {
            pnCount = core.PropsGetCount(bsNode);
        }

        public void PropsGetByIndex(string bsNode, int nIndex, ref string pbsName, ref string pbsValue, ref int pbNode)
        {
            core.PropsGetByIndex(bsNode, nIndex, out pbsName, out pbsValue);
            pbNode = 0;
        }

        public void PluginsAdd(object pPlugin, int nPosition)
        {
            core.PluginsAdd(pPlugin, nPosition);
        }

        public void PluginsRemove(object pPlugin)
        {
            core.PluginsRemove(pPlugin);
        }

        public void PluginsReorder(object pPlugin, int nPosition)
        {
            core.PluginsReorder(pPlugin, nPosition);
        }

        /// <summary>
        /// Nothing is decoded, so there are no audio tracks.
        /// </summary>
        public void AudioTracksGetCount(out int pnCount)
        {
            pnCount = 0;
        }

        public void AudioTrackGetByIndex(int nIndex, out string pbsName, out IMAudioTrack ppTrack)
        {
            throw new ArgumentOutOfRangeException(nameof(nIndex), "There are no audio tracks.");
        }
    }
}
