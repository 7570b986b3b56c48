// Stand-in for the EXIF library: an EXIF tag with its value, as given to ExifPropertyCollection.Set.
using ExifLibrary.MathEx;

namespace ExifLibrary
{
    public abstract class ExifProperty
    {
        protected ExifProperty(ExifTag tag)
        {
            Tag = tag;
        }

        internal ExifTag Tag { get; }
    }

    public class ExifURationalArray : ExifProperty
    {
        public ExifURationalArray(ExifTag tag, UFraction32[] value) : base(tag)
        {
            Value = value;
        }

        internal UFraction32[] Value { get; }
    }
}
