// Stand-in for the video engine's COM interop library (MPLATFORMLib): the format and timecode structures.
namespace MPLATFORMLib
{
    public struct M_VID_PROPS
    {
        public eMVideoFormat eVideoFormat;
        public eMFCC fccType;
        public int nWidth;
        /// <summary>
        /// Negative for bottom-up pictures.
        /// </summary>
        public int nHeight;
        public int nRowBytes;
        public int nAspectX;
        public int nAspectY;
        public double dblRate;
        public eMInterlace eInterlace;
    }

    public struct M_AUD_PROPS
    {
        public int nChannels;
        public int nBitsPerSample;
        public int nSamplesPerSec;
    }

    public struct M_AV_PROPS
    {
        public M_VID_PROPS vidProps;
    }

    public struct M_TIMECODE
    {
        public eMTimecodeFlags eTCFlags;
        public int nHours;
        public int nMinutes;
        public int nSeconds;
    }

    /// <summary>
    /// Loudness of an audio track, one VU value in decibels per channel.
    /// </summary>
    public struct M_LOUDNESS
    {
        public double[] arrVUMeter;
    }
}
