using System;
using System.Drawing;
using SoldeNia.Standard.Interfaces;

namespace SymeBex.DVR.Helpers
{
    public class Encoding
    {
        /// <summary>
        /// Gets an estimate of the MBps bitrate for the specified encoder at the specified resolution.
        /// </summary>
        /// <param name="resolution">  The resolution. </param>
        /// <param name="encoder"> The encoder. </param>
        /// <returns> An estimated MBps value for the specified resolution/encoder. </returns>
        public static float GetBitrate(Size resolution, string encoder)
        {
            // The caller substitutes mpeg4 when no transport exists, so null only arrives from
            // other callers.
            if (encoder == null) throw new ArgumentNullException(nameof(encoder));

            float mbps = 2;
            encoder = encoder.ToLower();

            if (encoder == "n265" || encoder == "q265hw")
                mbps = 1;
            else if (encoder == "mpeg4")
                mbps = 3;
            
            if (resolution.Height <= 720)
                return 2 * mbps;
            if (resolution.Height <= 1080)
                return 4 * mbps;
            return 16 * mbps;
        }
    }

    public class MonitorAliasService
    {
        public MonitorAliasService(ICRUD aliasRepo)
        {
        }
    }
}
