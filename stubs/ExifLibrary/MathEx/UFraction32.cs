// Stand-in for the EXIF library: an unsigned fraction, as EXIF rationals hold.
namespace ExifLibrary.MathEx
{
    public struct UFraction32
    {
        public UFraction32(uint numerator, uint denominator)
        {
            Numerator = numerator;
            Denominator = denominator;
        }

        internal uint Numerator { get; }

        internal uint Denominator { get; }
    }
}
