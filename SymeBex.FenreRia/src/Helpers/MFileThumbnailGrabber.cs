/*
 * Thumbnail source for a single media file. It opens or wraps an MFileClass, grabs the frame at
 * position zero and scales it to 160x90 through Helpers.MFrame2Bitmap. A file that no longer
 * exists, or a failed grab, gives null. GetThumbnailAsync has no await, so it runs synchronously
 * on the caller's thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using MPLATFORMLib;
using SoldeNia.Standard.Interfaces;

namespace SymeBex.FenreRia.Helpers
{
    public class MFileThumbnailGrabber : IThumbnailService
    {
        private readonly MFileClass mFile;
        private readonly DateTime timecode;

        public MFileThumbnailGrabber(FileInfo file)
        {
            mFile = new MFileClass();
            mFile.FileNameSet(file.FullName, string.Empty);
        }

        public MFileThumbnailGrabber(MFileClass mFile)
        {
            this.mFile = mFile;
        }

        public MFileThumbnailGrabber(MFileClass mFile, DateTime timecode)
        {
            this.mFile = mFile;
            this.timecode = timecode;
        }

        public MFileThumbnailGrabber(FileInfo file, DateTime timecode) : this(new MFileClass(), timecode)
        {
            mFile.FileNameSet(file.FullName, string.Empty);
        }

        public async Task<Bitmap> GetThumbnailAsync()
        {
            try
            {
                mFile.FileNameGet(out var fileName);

                // The name is read back from the media object and checked on disk, so a deleted
                // file yields null instead of a failed grab.
                if (!new FileInfo(fileName).Exists)
                {
                    return default(Bitmap);
                }

                MFrame frame = default(MFrame);
                try
                {
                    mFile.FileFrameGet(0, 0, ref frame);

                    M_VID_PROPS _vidProps;
                    // The result is a resized copy, so releasing the frame in the finally block
                    // leaves the bitmap intact.
                    return Helpers.MFrame2Bitmap(ref frame, out _vidProps, 160, 90);
                }
                catch { return default(Bitmap); }
                finally
                {
                    if (frame != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(frame);
                    }
                }

            }
            catch { throw; }
        }
    }
}
