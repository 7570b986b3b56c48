/*
 * Reads a time of day drawn as 32 dark or light bars across the bottom 32 pixel rows of a live
 * frame and publishes it through Timecode. When started, each frame event fetches the current
 * frame, wraps its video bytes in a Bitmap, copies out the bottom strip, decodes four 8-bit fields
 * into an hours:minutes:seconds.milliseconds string and parses that into Timecode, which raises a
 * property change. Now returns the last decoded value.
 */
using MPLATFORMLib;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using GalaSoft.MvvmLight;

using SoldeNia.Core.Interfaces;

namespace SoldeNia.WebRTC.Viewer
{
    public class TimecodeReader : ObservableObject, ITimeSourceService
    {
        private readonly MLiveClass mLiveClass;

        public TimecodeReader()
        {
        }

        private DateTime timecode;

        public DateTime Timecode
        {
            get { return timecode; }
            private set { Set(ref timecode, value); }
        }

        public DateTime Now()
        {
            return Timecode;
        }

        /// <summary>
        /// While false, frame events return before any frame is fetched, so Timecode keeps its last
        /// value.
        /// </summary>
        private bool isStarted = false;

        public void Start()
        {
            isStarted = true;
        }

        public void Stop()
        {
            isStarted = false;
        }

        private string Decode(Bitmap b, int start, int end)
        {
            // The width is split into 32 equal bars, and one pixel is sampled at the middle of
            // each bar on row 16 of the strip. For a 640-wide strip, bars are 20 pixels wide, so
            // bar 3 is sampled at x = 10 + 60 = 70.
            int barwidth = b.Width / 32;
            string result = "";

            for (int i = start; i < end; i++)
            {
                int pos_x = barwidth / 2 + (i * barwidth);

                Color c = b.GetPixel(pos_x, 16);

                // Only a pixel dark in all three channels reads as 0; any channel at 128 or above
                // makes it 1.
                if (c.R < 128 && c.G < 128 && c.B < 128)
                {
                    result += "0";
                }
                else
                {
                    result += "1";
                }
            }

            return result;
        }

        private string GetTime(Bitmap b)
        {
            // Bars 0-7, 8-15, 16-23 and 24-31 form four binary bytes, with the lowest bar of each
            // group as its most significant bit.
            int hours = Convert.ToInt32(Decode(b, 0, 8), 2);
            int minutes = Convert.ToInt32(Decode(b, 8, 16), 2);
            int seconds = Convert.ToInt32(Decode(b, 16, 24), 2);
            int subsecs = Convert.ToInt32(Decode(b, 24, 32), 2);

            // Each unit of the last field is taken as 33 ms, so a value of 15 gives 495 and prints
            // as .495.
            subsecs *= 33;

            return $"{hours:D2}:{minutes:D2}:{seconds:D2}.{subsecs:D3}";
        }

        private Bitmap MFrame2Bitmap(ref MFrame mFrame, out M_VID_PROPS vidProps)
        {
            int byteCount;
            long videoPointer;

            mFrame.FrameVideoGetBytes(out byteCount, out videoPointer);

            MPLATFORMLib.M_AV_PROPS videoProps;
            mFrame.FrameAVPropsGet(out videoProps);

            Bitmap bitmap = null;
            try
            {
                // The Bitmap is built over the frame's own unmanaged video buffer, so it is only
                // usable while the frame is alive. Any construction failure leaves bitmap null.
                bitmap = new Bitmap(videoProps.vidProps.nWidth, Math.Abs(videoProps.vidProps.nHeight), videoProps.vidProps.nRowBytes, PixelFormat.Format32bppRgb, new IntPtr(videoPointer));
            }
            catch (Exception ex)
            {
                
            }

            vidProps = videoProps.vidProps;

            return bitmap;
        }

        private void MLiveClass_OnFrameSafe(string bsChannelID, object pMFrame)
        {
            if (!isStarted)
            {
                return;
            }

            ParseFrame();
        }

        private void ParseFrame()
        {
            MPLATFORMLib.MFrame frame;
            mLiveClass.ObjectFrameGet(out frame, string.Empty);

            if (frame is null)
            {
                return;
            }

            var bitmap = MFrame2Bitmap(ref frame, out var vidProps);
            try
            {
                if (bitmap is null)
                {
                    Marshal.ReleaseComObject(frame);
                    GC.Collect();
                    return;
                }

                // Copies the bottom 32 rows into their own bitmap, which Decode reads at row 16,
                // the middle of the strip.
                var crop = bitmap.Clone(new Rectangle(0, bitmap.Height - 32, bitmap.Width, 32), bitmap.PixelFormat);
                try
                {
                    // TryParse on a time-only string yields that time on the current date; if
                    // parsing fails, Timecode is left unchanged.
                    if (DateTime.TryParse(GetTime(crop), out var videoStart))
                    {
                        Timecode = videoStart;
                    }


                    Marshal.ReleaseComObject(frame);
                    GC.Collect();
                }
                finally
                {
                    crop?.Dispose();
                }
            }
            finally
            {
                bitmap?.Dispose();
            }
        }
    }
}
