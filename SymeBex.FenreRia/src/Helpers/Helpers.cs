/*
 * Static helpers for converting frames to bitmaps, releasing COM objects and restoring saved
 * choices from settings. The MFrame2Bitmap overloads wrap a frame's pixel buffer in a Bitmap using
 * the frame's own row stride, and return null on any failure. ValidateList and ValidateListIndex
 * check a saved setting against the current list and fall back to the first entry.
 */
using System.Collections.Generic;
using System.Drawing;
using MPLATFORMLib;
using SymeBex.Settings.Interfaces;

namespace SymeBex.FenreRia.Helpers
{
    public static class Helpers
    {
        public static Bitmap MFrame2Bitmap(ref MFrame _mFrame, out M_VID_PROPS _vidProps, int width = 0, int height = 0)
        {
            if (_mFrame == null)
            {
                throw new System.ArgumentNullException(nameof(_mFrame));
            }

            _mFrame.FrameVideoGetBytes(out int count, out long parromPointer);
            _mFrame.FrameAVPropsGet(out M_AV_PROPS avProps);
            Bitmap bitmap = null;
            // A width or height of 0 keeps the frame's own size. The height uses its magnitude
            // because it may be stored negative.
            width = (width == 0) ? avProps.vidProps.nWidth : width;
            height = (height == 0) ? System.Math.Abs(avProps.vidProps.nHeight) : height;

            try
            {
                // This bitmap points at the frame's buffer without copying it. The resized bitmap
                // built next holds its own pixels, so it can outlive the frame.
                bitmap = new Bitmap(avProps.vidProps.nWidth
                    , System.Math.Abs(avProps.vidProps.nHeight)
                    , avProps.vidProps.nRowBytes
                    , System.Drawing.Imaging.PixelFormat.Format32bppRgb
                    , new System.IntPtr(parromPointer));

                // make a resized version and send back that instead
                bitmap = new Bitmap(bitmap, new System.Drawing.Size(width, height));

            }
            catch (System.Exception) { }

            // _vidProps is filled in even when the conversion fails.
            _vidProps = avProps.vidProps;
            return bitmap;
        }

        public static Bitmap MFrame2Bitmap(ref MFrame _mFrame)
        {
            _mFrame.FrameVideoGetBytes(out var count, out long parromPointer);
            _mFrame.FrameAVPropsGet(out var avProps);
            Bitmap bitmap = null;
            try
            {
                // Unlike the sized overload, the result still reads the frame's buffer, so the
                // frame must not be released while this bitmap is in use.
                bitmap = new Bitmap(avProps.vidProps.nWidth
                    , System.Math.Abs(avProps.vidProps.nHeight)
                    , avProps.vidProps.nRowBytes
                    , System.Drawing.Imaging.PixelFormat.Format32bppRgb
                    , new System.IntPtr(parromPointer));
            }
            catch (System.Exception) { }

            return bitmap;
        }

        public static void ReleaseComObj(object comObj)
        {
            if (comObj != null)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(comObj);
            }
        }

        public static T ValidateList<T>(string entry, IList<T> collection, ISettingsService settings)
        {
            T result = default(T);

            if (collection.Count > 0)
            {
                if (settings.TryLoad(entry, out T saved))
                {
                    // A saved value still present in the list is returned, a missing or stale one
                    // falls back to the first item, and an empty list gives default(T). For
                    // example, with ["A","B"], a saved "B" gives "B" and a saved "C" gives "A".
                    return collection.Contains(result = saved)
                        ? result
                        : collection[0];
                }

                return collection[0];
            }

            return result;
        }

        public static int ValidateListIndex(string entry, ICollection<string> collection, ISettingsService settings)
        {
            int result = 0;

            settings.TryLoad(entry, out int saved);

            // With a non-empty list, a saved non-negative index is returned as is: 5 with three
            // entries gives 5. A negative index gives 0, and an empty list gives -1.
            if (collection.Count > 0 & (result = saved) >= 0)
            {
                return result;
            }
            else if (collection.Count > 0)
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }
    }
}
