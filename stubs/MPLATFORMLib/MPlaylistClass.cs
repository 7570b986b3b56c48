// Stand-in for the video engine's COM interop library (MPLATFORMLib): the playlist. It keeps its items,
// file name, formats, properties, plugins, name and play state; it plays nothing.
using System.Collections.Generic;

namespace MPLATFORMLib
{
    public class MPlaylistClass : MSourceCore, IMObject, IMProps, IMFormat, IMPlugins
    {
        private readonly List<MItem> items = new List<MItem>();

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
    }
}
