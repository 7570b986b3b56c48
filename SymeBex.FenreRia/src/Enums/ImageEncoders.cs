/*
 * Five image formats, numbered zero to four in declaration order.
 */
namespace SymeBex.FenreRia.Enums
{
    public enum ImageEncoders
    {
        PNG,
        JPG,
        BMP,
        TIFF,
        TGA
    }
}
