/*
 * Converts a GDI+ Bitmap into a WPF BitmapImage by encoding it as BMP into a memory stream and
 * decoding it from there.
 */
using System;
using System.Drawing;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Interop;

namespace SoldeNia.Standard.Helpers
{
    public static class BitmapHelpers
    {
        public static BitmapImage BitmapToImageSource(Bitmap bitmap)
        {
            if (bitmap == null)
            {
                throw new ArgumentNullException(nameof(bitmap));
            }

            using (MemoryStream memory = new MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                // Rewinds so the decoder reads from the start of the encoded data.
                memory.Position = 0;
                BitmapImage bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                // OnLoad makes EndInit read the whole stream, so the image stays usable after the
                // using block disposes the stream.
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();

                return bitmapimage;
            }
        }
    }
}
