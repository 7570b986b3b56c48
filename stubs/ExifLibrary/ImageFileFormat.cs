// Stand-in for the EXIF library: the formats a picture can be read in (those the image library decodes).
namespace ExifLibrary
{
    public enum ImageFileFormat
    {
        JPEG,
        PNG,
        BMP,
        GIF,
        TGA,
        TIFF,
        WEBP,
        PBM
    }
}
