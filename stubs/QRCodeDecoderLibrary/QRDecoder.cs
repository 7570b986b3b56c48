// Stand-in for the QR code decoder library: QRDecoder hands decoding on to ZXing.Net, which reads every QR code in
// the picture's RGB pixels.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using ZXing;

namespace QRCodeDecoderLibrary
{
    public class QRDecoder
    {
        private readonly BarcodeReaderGeneric reader = new BarcodeReaderGeneric();

        public QRDecoder()
        {
            reader.Options.PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE };
        }

        /// <summary>
        /// Decodes the QR codes in the picture; none found gives an empty array.
        /// </summary>
        public QRCodeResult[] ImageDecoder(Bitmap inputImage)
        {
            var rgb = new byte[inputImage.Width * inputImage.Height * 3];
            int i = 0;
            for(int y = 0; y < inputImage.Height; y++)
            {
                for(int x = 0; x < inputImage.Width; x++)
                {
                    var pixel = inputImage.GetPixel(x, y);
                    rgb[i++] = pixel.R;
                    rgb[i++] = pixel.G;
                    rgb[i++] = pixel.B;
                }
            }

            var results = reader.DecodeMultiple(rgb, inputImage.Width, inputImage.Height, RGBLuminanceSource.BitmapFormat.RGB24);
            return results?.Select(r => new QRCodeResult(Encoding.UTF8.GetBytes(r.Text))).ToArray() ?? new QRCodeResult[0];
        }

        /// <summary>
        /// The code's data as UTF-8 text.
        /// </summary>
        public static string ByteArrayToStr(byte[] dataArray) => Encoding.UTF8.GetString(dataArray);
    }
}
