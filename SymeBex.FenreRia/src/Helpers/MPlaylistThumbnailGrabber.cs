/*
 * Thumbnail source for a playlist. It runs on the thread pool and returns a 160x90 bitmap, or null
 * when no frame can be had. Without a timecode it takes the first frame of the first item. With a
 * timecode, it uses GetPlayerWithTimeCode to find the item whose recording covers that time and
 * TimecodeToPosition to turn the time into a seek offset. The grabbed frame is converted through
 * Helpers.MFrame2Bitmap and then released.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using MPLATFORMLib;
using SoldeNia.Standard.Interfaces;
using SymeBex.FenreRia.Extensions;

namespace SymeBex.FenreRia.Helpers
{
    public class MPlaylistThumbnailGrabber : IThumbnailService
    {
        private readonly MPlaylistClass playlist;
        private readonly DateTime timecode;

        public MPlaylistThumbnailGrabber(FileInfo file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            playlist = new MPlaylistClass();
            playlist.FileNameSet(file.FullName, string.Empty);
        }

        /// <summary>
        /// default(DateTime) marks "no timecode", which selects the first-frame path in
        /// GetThumbnailAsync.
        /// </summary>
        public MPlaylistThumbnailGrabber(MPlaylistClass playlist) : this(playlist, default(DateTime)) { }

        public MPlaylistThumbnailGrabber(MPlaylistClass playlist, DateTime timecode)
        {
            this.playlist = playlist;
            this.timecode = timecode;
        }

        public Task<Bitmap> GetThumbnailAsync()
        {
            return Task.Run(() =>
            {
                // if no set timecode just get the first frame of the first item
                // in the playlist.

                MFrame currentFrame;
                M_VID_PROPS m_vidProp;

                if (timecode == default(DateTime))
                {
                    try
                    {
                        // The item is released right after the grab, so only the frame survives.
                        // An empty playlist or a failed grab gives null.
                        playlist.PlaylistGetByIndex(0, out _, out _, out var item);
                        try { item.FileFrameGet(0, 0, out currentFrame); }
                        finally { Marshal.ReleaseComObject(item); }
                    }
                    catch
                    {
                        return default(Bitmap);
                    }
                }
                else
                {
                    // get the time of the player that we should be currently playing and then we
                    // need to find the timecode of the playing position of the player
                    var playerDetails = playlist.GetPlayerWithTimeCode(timecode);
                    var player = playerDetails.Item1;
                    if(player == null)
                    {
                        return default(Bitmap);
                    }

                    var tc = new M_TIMECODE()
                    {
                        nHours = timecode.Hour,
                        nMinutes = timecode.Minute,
                        nSeconds = timecode.Second,
                    };
                    tc.eTCFlags |= eMTimecodeFlags.eMTCF_HasTimecode;
                    // The offset from the file's start becomes the seek position in seconds. A
                    // file starting at 10:00:00 with timecode 10:05:30 seeks to 330.
                    var playerPositionTimecode = player.TimecodeToPosition(timecode);

                    try { player.FileFrameGet(playerPositionTimecode.TotalSeconds, 0, out currentFrame); }
                    catch { return default(Bitmap);  }
                }

                // Every failing path has already returned, so a frame is set here. The resized
                // bitmap is a copy, which lets the frame be released straight after.
                var bitmap = Helpers.MFrame2Bitmap(ref currentFrame, out m_vidProp, 160, 90);
                if (currentFrame != null)
                {
                    Marshal.ReleaseComObject(currentFrame);
                }
                return bitmap;
            });
        }
    }
}
