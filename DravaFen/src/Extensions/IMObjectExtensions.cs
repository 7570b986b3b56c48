/*
 * Reads the current level of a media object's first audio track and turns it into a value from 0
 * to 100. Distinct fixed returns report why no level is available.
 */
using MPLATFORMLib;
using System;

namespace DravaFen.Extensions
{
    public static class IMObjectExtensions
    {
        public static double GetAudioLevel(this IMObject obj)
        {
            // Fixed returns are 0 for a null object; -100 when there is no audio interface, no
            // track or no track object; and -1 when any call throws.
            if (obj == null)
            {
                return 0;
            }

            try
            {
                var audio = obj as IMAudio;

                if (audio == null)
                {
                    return -100;
                }

                audio.AudioTracksGetCount(out var trackCount);

                if (trackCount <= 0)
                {
                    return -100;
                }

                audio.AudioTrackGetByIndex(0, out var _, out var audioTrack);

                if (audioTrack == null)
                {
                    return -100;
                }

                audioTrack.TrackLoudnessGet(out var _, out var trackLoudness);
                audioTrack.TrackChannelsGet(out var _, out var _, out var channels);

                // Only the last channel's meter entry is used. For example, -20 gives -20/20 = -1,
                // then 10^(-1+2)*2 = 20; 0 gives 200, which is clamped to 100; -60 gives 0.2.
                var peakValue = (float)trackLoudness.arrVUMeter[channels - 1] / 20.0f;
                double pct = Math.Pow(10.0f, peakValue + 2) * 2;
                pct = pct > 100 ? 100 : pct;
                pct = pct < 0 ? 0 : pct;

                return pct;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
