// Stand-in for the video engine's COM interop library (MPLATFORMLib): the playlist. It keeps its items,
// file name, formats, properties, plugins, name and play state; it plays nothing.
using System.Collections.Generic;

namespace MPLATFORMLib
{
    public class MPlaylistClass : IMObject, IMProps, IMFormat, IMPlugins
    {
        private readonly MObjectCore core = new MObjectCore();
        private readonly List<MItem> items = new List<MItem>();
        private string fileName;

        /// <summary>
        /// Inserts the item at the index given, or appends it when the index is outside the list,
        /// and returns the index it took.
        /// </summary>
        public void PlaylistAdd(object pExternalObject, string bsPath, string bsProps, ref int pnIndex, out MItem ppItem)
        {
            ppItem = new MItem(bsPath);
            lock (items)
            {
                if (pnIndex < 0 || pnIndex > items.Count)
                {
                    pnIndex = items.Count;
                }

                items.Insert(pnIndex, ppItem);
            }
        }

        /// <summary>
        /// Items are not opened, so the total duration is 0.
        /// </summary>
        public void PlaylistGetCount(out int pnCount, out double pdblDuration)
        {
            lock (items)
            {
                pnCount = items.Count;
            }

            pdblDuration = 0;
        }

        public void PlaylistGetByIndex(int nIndex, out double pdblPosInPlaylist, out string pbsPath, out MItem ppItem)
        {
            lock (items)
            {
                ppItem = items[nIndex];
            }

            ppItem.FileNameGet(out pbsPath);
            pdblPosInPlaylist = 0;
        }

        public void FileNameSet(string bsPath, string bsProps)
        {
            fileName = bsPath;
        }

        public void FilePlayStart()
        {
            core.State = eMState.eMS_Running;
        }

        public void FilePlayStop(double dblDelay = 0)
        {
            core.State = eMState.eMS_Stopped;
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

        public void ObjectStateGet(out eMState peState)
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
