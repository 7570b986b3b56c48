/*
 * Extension methods over an MPLATFORMLib live capture object: they read and set the video device,
 * its line-in input and its input format, check for a video signal, and turn captured frames into
 * bitmaps or PNG bytes. Device names drive the branching, so a name containing "decklink" sends
 * format and signal queries to the shared DecklinkVideoDetector instead of the capture object. The
 * enumeration methods are lazy iterators, so the device is queried only while the sequence is
 * walked. ToBitmap, and ToPNG through it, release the frame they are given, so that frame cannot
 * be used afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MPLATFORMLib;
using SymeBex.Decklink;

namespace SymeBex.FenreRia.Extensions
{
    public static class MLive
    {
        /// <summary>
        /// Native export that takes the device name as an ANSI string with the cdecl calling
        /// convention.
        /// </summary>
        [DllImport("SymeBex.Osprey.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool HasVideo(string device);

        private const string FormatPattern = @"\d+x\d+.+@.+\d+\.\d+[i|p]";

        public static string DeviceName(this MLiveClass mLive)
        {
            if (mLive == null)
            {
                throw new ArgumentNullException(nameof(mLive));
            }

            mLive.DeviceGet("video", out string name, out var _, out var _);

            // An unset device gives an empty string instead of null, so GetFormat and
            // HasVideoAsync can call string methods on the result.
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            // Any name containing "screencapture", in any case, is shown as the fixed label
            // "Screen Capture".
            if (name.IndexOf("screencapture", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                name = "Screen Capture";
            }

            return name;
        }

        public static IEnumerable<string> GetCaptureDevices(this MLiveClass live)
        {
            // The count is read when enumeration starts, and each name is fetched only as the
            // caller advances.
            live.DeviceGetCount(0, "video", out var count);

            for (int i = 0; i < count; i++)
            {
                live.DeviceGetByIndex(0, "video", i, out var _, out var name);
                yield return name;
            }
        }

        public static string GetFormat(this MLiveClass mLive)
        {
            var device = DeviceName(mLive);
            // Decklink devices are matched by a case-insensitive substring. Their format comes
            // from the detector, not from the capture object.
            var isDecklink = device.ToLower().Contains("decklink");

            if (isDecklink)
            {
                return DecklinkVideoDetector.Instance.GetFormat(device);
            }

            var format = new M_VID_PROPS();
            int num = 0;
            // The out arguments replace the freshly built props and the device variable with
            // values from the call.
            mLive.FormatVideoGet(eMFormatType.eMFT_Input, out format, out num, out device);

            return $"{format.fccType.ToString().Replace("eMFCC_", string.Empty)} {format.nWidth}x{format.nHeight}@{format.dblRate.ToString("00.00")}{(format.eInterlace == eMInterlace.eMIL_UNKNOWN ? "p" : "i")} {format.nAspectX}:{format.nAspectY}";
        }

        public static string GetInput(this MLiveClass mLive)
        {
            mLive.DeviceGet("video::line-in", out string name, out var _, out var _);

            return name;
        }

        public static IEnumerable<string> GetVideoInputs(this MLiveClass live)
        {
            live.DeviceGetCount(0, "video::line-in", out var count);

            for (int i = 0; i < count; i++)
            {
                live.DeviceGetByIndex(0, "video::line-in", i, out var _, out var name);
                yield return name;
            }

            // A device that reports no inputs yields a single "Default" entry, so the list is
            // never empty.
            if (count == 0)
            {
                yield return "Default";
            }
        }

        /// <summary>
        /// Only Decklink devices are probed. An empty name, a USB name and every other device
        /// return false. There is no await, so the task is already complete when it is returned.
        /// </summary>
        public static async Task<bool> HasVideoAsync(this MLiveClass mLive)
        {
            var dn = DeviceName(mLive);

            if (string.IsNullOrEmpty(dn))
            {
                return false;
            }

            if (dn.ToLower().Contains("decklink"))
            {
                return DecklinkHasVideo(mLive);
            }

            if (dn.ToLower().Contains("usb"))
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// A format counts as 4K when its text contains "2160", and null gives false.
        /// </summary>
        public static bool Is4K(this string format) => format?.Contains("2160") ?? false;

        public static void SetDevice(this MLiveClass mLive, string deviceType, string deviceName)
        {
            // A null capture object is ignored, and the device is set with an empty parameter
            // string.
            if (mLive != null)
            {
                mLive.DeviceSet(deviceType, deviceName, string.Empty);
            }
        }

        static readonly object frameListSync = new object();

        public static void SetFormat(this MLiveClass mLive, string format)
        {
            int index = -1;

            mLive.FormatVideoGetCount(eMFormatType.eMFT_Input, out var cnt);

            if (cnt > 0)
            {
                for (int i = 0; i < cnt; i++)
                {
                    // Walks the input format list for a name equal to format, ignoring case, and
                    // keeps the position of the first match.
                    mLive.FormatVideoGetByIndex(eMFormatType.eMFT_Input, i, out var _, out var _format);

                    if (_format.Equals(format, StringComparison.OrdinalIgnoreCase))
                    {
                        index = i;
                        break;
                    }
                }
            }

            // adjust for decklink built in format
            index += DeviceName(mLive).Equals("decklink", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

            // The chosen position is shifted by one when the device name equals "decklink"
            // ignoring case, then read back as properties and applied. For example, a match at 2
            // on such a device sets entry 3.
            mLive.FormatVideoGetByIndex(eMFormatType.eMFT_Input, index, out var vidProps, out var _);
            mLive.FormatVideoSet(eMFormatType.eMFT_Input, ref vidProps);
        }

        public static void SetInput(this MLiveClass live, string inputName) =>
            live.DeviceSet("video::line-in", inputName, string.Empty);

        public static Bitmap ToBitmap(this MFrame frame)
        {
            Bitmap b = null;

            frame.FrameAVPropsGet(out var _props);
            // The pointer refers to the frame's own buffer, which stays valid only until
            // FrameRelease in the finally block.
            frame.FrameVideoGetBytes(out var _, out var ptr);

            try
            {
                // Width x Height x 32bit colour depth
                int width = _props.vidProps.nWidth;
                // The height may be stored negative, so its magnitude is used: -1080 becomes 1080.
                int height = _props.vidProps.nHeight > 0 ? _props.vidProps.nHeight : _props.vidProps.nHeight * -1;
                int depth = (32 + 7) / 8; // i.e. 4 bytes per pixel (ARGB 32-bit)

                // The stride is rounded up to a multiple of 4 bytes. At 4 bytes per pixel it
                // equals width times 4, so 1920 gives 7680.
                int widthBytes = 4 * ((width * depth + 3) / 4);

                // The wrapping bitmap reads the frame's buffer without copying, so its pixels are
                // copied into a new bitmap before that buffer is released in the finally block.
                using (var wrapped = new Bitmap(width, height, widthBytes, PixelFormat.Format32bppArgb, new IntPtr(ptr)))
                {
                    b = new Bitmap(wrapped);
                }
            }
            catch (Exception) { }
            finally
            {
                // Release runs even when building the bitmap fails, so the frame must not be used
                // after this call.
                frame.FrameRelease();
                Marshal.ReleaseComObject(frame);

            }

            // Null when the bitmap could not be built, because the exception is swallowed above.
            return b;
        }

        public static string ToFriendlyFormat(this string format)
        {
            var match = Regex.Match(format, FormatPattern);

            // Text without a match is returned unchanged.
            return !match.Success ? format : match.Value;
        }

        public static byte[] ToPNG(this MFrame frame)
        {
            var bitmap = ToBitmap(frame);

            // A frame that could not be converted gives null. Otherwise the bitmap is PNG-encoded
            // into memory and the bytes are returned.
            if (bitmap == null)
            {
                return null;
            }

            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
        static bool DecklinkHasVideo(this MLiveClass mLive)
        {
            var dn = DeviceName(mLive);

            // Re-reads the device name and asks the shared detector whether that device has a
            // signal.
            return DecklinkVideoDetector.Instance.DeviceHasVideo(dn);
        }
    }
}
