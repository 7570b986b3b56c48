/*
 * Wraps an existing media object in a new PreviewPlaylist that plays it by name and converts its
 * video to a given size, frame rate, or both. The two-argument overloads pass default(Size) or 0,
 * which the full overload treats as "leave unchanged".
 */
using MPLATFORMLib;
using SymeBex.FenreRia.Models;
using System.Drawing;
using System.Runtime.InteropServices;

namespace SymeBex.FenreRia.Services
{
    public class VideoScalingService
    {
        public static string Auto = "Auto";

        public PreviewPlaylist GetScaledSource(IMObject o, Size resolution)
        {
            return this.GetScaledSource(o, resolution, 0);
        }

        public PreviewPlaylist GetScaledSource(IMObject o, double framerate)
        {
            return this.GetScaledSource(o, default(Size), framerate);
        }

        public PreviewPlaylist GetScaledSource(IMObject o, Size resolution, double framerate)
        {
            PreviewPlaylist r = new PreviewPlaylist();
            o.ObjectNameGet(out string sObjName);
            int i = 0;
            r.PlaylistAdd(null, "mp://" + sObjName, "copy", ref i, out MPLATFORMLib.MItem pResult_Item);
            if(pResult_Item != null) Marshal.ReleaseComObject(pResult_Item);
            ((IMFormat)r).FormatVideoGet(MPLATFORMLib.eMFormatType.eMFT_Convert, out M_VID_PROPS stVideoProps, out i, out string pbstrContext);
            // Only the fields asked for are overwritten; the rest keep the convert format read
            // back from the playlist.
            if(resolution != default(Size))
            {
                stVideoProps.nWidth = resolution.Width;
                stVideoProps.nHeight = resolution.Height;
            }
            if(framerate != 0)
            {
                stVideoProps.dblRate = framerate;
            }

            ((IMFormat)r).FormatVideoSet(MPLATFORMLib.eMFormatType.eMFT_Convert, ref stVideoProps);
            // Playback starts before returning, so the caller receives a running playlist.
            r.FilePlayStart();

            return r;
        }
    }

}
