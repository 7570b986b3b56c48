// Stand-in for the video engine's COM interop library (MPLATFORMLib): the mixer. It keeps its streams,
// its scene of elements, formats, plugins, name, preview switch and state; it mixes nothing.
using System;
using System.Collections.Generic;

namespace MPLATFORMLib
{
    public class MMixerClass : MSourceCore, IMObject, IMFormat, IMPlugins
    {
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

        public void FormatVideoGet(eMFormatType eType, ref M_VID_PROPS pVidProps, ref int pnIndex, ref string pbsName)
        {
            base.FormatVideoGet(eType, out pVidProps, out pnIndex, out pbsName);
        }

        /// <summary>
        /// Callers read the format by ref on the class and by out through IMFormat.
        /// </summary>
        void IMFormat.FormatVideoGet(eMFormatType eType, out M_VID_PROPS pVidProps, out int pnIndex, out string pbsName)
        {
            base.FormatVideoGet(eType, out pVidProps, out pnIndex, out pbsName);
        }
    }
}
