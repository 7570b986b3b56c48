// Stand-in for the EXIF library: the EXIF tags of a picture, set into the picture's EXIF profile of
// SixLabors.ImageSharp. A value that does not fit its tag throws.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using System;
using System.Globalization;
using System.Linq;

namespace ExifLibrary
{
    /// <summary>
    /// Writes each tag straight into the picture's ImageSharp EXIF profile, creating the profile on
    /// first use, and accepts only the tags mapped below, throwing ArgumentException for any other,
    /// whereas the EXIF library's collection stores a property under any tag.
    /// </summary>
    public class ExifPropertyCollection
    {
        private readonly ImageMetadata metadata;

        internal ExifPropertyCollection(ImageMetadata metadata)
        {
            this.metadata = metadata;
        }

        private ExifProfile Profile => metadata.ExifProfile ??= new ExifProfile();

        public void Set(ExifTag key, string value)
        {
            switch(key)
            {
                case ExifTag.GPSAltitudeRef:
                    Profile.SetValue(SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.GPSAltitudeRef, byte.Parse(value));
                    break;
                case ExifTag.Flash:
                    Profile.SetValue(SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.Flash, ushort.Parse(value));
                    break;
                default:
                    Profile.SetValue(StringTag(key), value);
                    break;
            }
        }

        /// <summary>
        /// Writes the date in EXIF's form, "yyyy:MM:dd HH:mm:ss".
        /// </summary>
        public void Set(ExifTag key, DateTime value)
        {
            if(key != ExifTag.DateTime && key != ExifTag.DateTimeOriginal && key != ExifTag.DateTimeDigitized)
            {
                throw new ArgumentException($"{key} does not take a date.");
            }
            Profile.SetValue(StringTag(key), value.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture));
        }

        public void Set(ExifTag key, double value)
        {
            var tag = key switch
            {
                ExifTag.GPSAltitude => SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.GPSAltitude,
                ExifTag.SubjectDistance => SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.SubjectDistance,
                _ => throw new ArgumentException($"{key} does not take a number.")
            };
            Profile.SetValue(tag, new Rational(value));
        }

        /// <summary>
        /// Sets a GPS coordinate from degrees, minutes and seconds.
        /// </summary>
        public void Set(ExifTag key, float d, float m, float s)
        {
            Profile.SetValue(CoordinateTag(key), new[] { new Rational(d), new Rational(m), new Rational(s) });
        }

        /// <summary>
        /// Only ExifURationalArray values for GPSLatitude or GPSLongitude are written here; the
        /// library's Set stores any property.
        /// </summary>
        public void Set(ExifProperty item)
        {
            switch(item)
            {
                case ExifURationalArray array:
                    Profile.SetValue(CoordinateTag(array.Tag),
                        array.Value.Select(f => new Rational(f.Numerator, f.Denominator)).ToArray());
                    break;
                default:
                    throw new ArgumentException($"{item.GetType().Name} is not written.");
            }
        }

        private static ExifTag<string> StringTag(ExifTag key) => key switch
        {
            ExifTag.DateTime => SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.DateTime,
            ExifTag.DateTimeOriginal => SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.DateTimeOriginal,
            ExifTag.DateTimeDigitized => SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.DateTimeDigitized,
            ExifTag.Software => SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.Software,
            ExifTag.GPSLatitudeRef => SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.GPSLatitudeRef,
            ExifTag.GPSLongitudeRef => SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.GPSLongitudeRef,
            _ => throw new ArgumentException($"{key} does not take text.")
        };

        private static ExifTag<Rational[]> CoordinateTag(ExifTag key) => key switch
        {
            ExifTag.GPSLatitude => SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.GPSLatitude,
            ExifTag.GPSLongitude => SixLabors.ImageSharp.Metadata.Profiles.Exif.ExifTag.GPSLongitude,
            _ => throw new ArgumentException($"{key} is not a coordinate.")
        };
    }
}
