// Stand-in for the video engine's COM interop library (MPLATFORMLib): the mixer. It keeps its streams,
// its scene of elements, formats, plugins, name, preview switch and state; it mixes nothing.
using System;
using System.Collections.Generic;

namespace MPLATFORMLib
{
    public class MMixerClass : IMObject, IMFormat, IMPlugins
    {
        private readonly MObjectCore core = new MObjectCore();
        private readonly MElement root = new MElement(string.Empty, "scene", string.Empty);
        private readonly List<(string Name, object Source, MItem Item)> streams = new List<(string Name, object Source, MItem Item)>();
        private bool isPreviewing;

        /// <summary>
        /// The scene has one element, the root, at index 0.
        /// </summary>
        public void ElementsGetByIndex(int nIndex, out MElement ppElement)
        {
            if (nIndex != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(nIndex));
            }

            ppElement = root;
        }

        public void StreamsAdd(string bsStreamID, object pSource, string bsPath, string bsProps, out MItem ppItem, double dblTimeForChange = 0)
        {
            ppItem = new MItem(bsPath);
            lock (streams)
            {
                streams.Add((bsStreamID, pSource, ppItem));
            }
        }

        public void StreamsGetCount(out int pnCount)
        {
            lock (streams)
            {
                pnCount = streams.Count;
            }
        }

        public void StreamsRemoveByIndex(int nIndex, int nFlags, double dblTimeForChange)
        {
            lock (streams)
            {
                streams.RemoveAt(nIndex);
            }
        }

        public void PreviewEnable(string bsDevice, int nAudio, int nVideo)
        {
            isPreviewing = nVideo != 0;
        }

        public void FilePlayStart()
        {
            core.State = eMState.eMS_Running;
        }

        public void FilePlayStop(double dblDelay = 0)
        {
            core.State = eMState.eMS_Stopped;
        }

        public void FormatVideoGet(eMFormatType eType, ref M_VID_PROPS pVidProps, ref int pnIndex, ref string pbsName)
        {
            pVidProps = core.VideoGet(eType);
            pnIndex = -1;
            pbsName = null;
        }

        /// <summary>
        /// Callers read the format by ref on the class and by out through IMFormat.
        /// </summary>
        void IMFormat.FormatVideoGet(eMFormatType eType, out M_VID_PROPS pVidProps, out int pnIndex, out string pbsName)
        {
            pVidProps = core.VideoGet(eType);
            pnIndex = -1;
            pbsName = null;
        }

        public void FormatVideoSet(eMFormatType eType, ref M_VID_PROPS pVidProps)
        {
            core.VideoSet(eType, pVidProps);
        }

        public void FormatAudioSet(eMFormatType eType, ref M_AUD_PROPS pAudProps)
        {
            core.AudioSet(eType, pAudProps);
        }

        public void ObjectStart(object pSource = null)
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

        public void ObjectStateGet(out eMState peState)
        {
            peState = core.State;
        }

        public void ObjectFrameGet(out MFrame ppFrame, string bsProps)
        {
            ppFrame = core.FrameGet();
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
    }
}
