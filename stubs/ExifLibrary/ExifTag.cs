// Stand-in for the EXIF library: the EXIF tags that the program sets and names.
namespace ExifLibrary
{
    public enum ExifTag
    {
        DateTime,
        Software,
        DateTimeOriginal,
        DateTimeDigitized,
        Flash,
        SubjectDistance,
        GPSLatitudeRef,
        GPSLatitude,
        GPSLongitudeRef,
        GPSLongitude,
        GPSAltitudeRef,
        GPSAltitude
    }
}
