// Stand-in for the QR code decoder library: one decoded QR code.
namespace QRCodeDecoderLibrary
{
    public class QRCodeResult
    {
        public QRCodeResult(byte[] dataArray)
        {
            DataArray = dataArray;
        }

        /// <summary>
        /// The code's data bytes.
        /// </summary>
        public byte[] DataArray { get; }
    }
}
