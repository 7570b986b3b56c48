/*
 * Reads an output resolution and a started flag from MPLATFORMLib objects by probing the
 * interfaces they implement. Objects lacking IMFormat or IMProps give an empty Size or false
 * instead of throwing.
 */
using System.Drawing;
using System.Globalization;
using MPLATFORMLib;

namespace SymeBex.FenreRia.Extensions
{
    public static class MObjectExtensions
    {
        public static Size GetResolution(this IMObject mObject)
        {
            var src = mObject as IMFormat;

            if (src != null)
            {
                src.FormatVideoGet(eMFormatType.eMFT_Output, out M_VID_PROPS vidProps, out var _, out _);

                return new Size(vidProps.nWidth, vidProps.nHeight);
            }
            else
            {
                return default;
            }
        }

        public static bool IsStarted(this IMObject mObject)
        {
            var src = mObject as IMProps;

            if (src == null)
            {
                return false;
            }

            src.PropsGet("stat::elapsed", out string valuestring);

            // The parse uses the invariant culture, so the decimal separator is always a dot.
            if (!double.TryParse(valuestring, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
            {
                return false;
            }

            // The method returns true only when the elapsed time is at most 0.8 seconds. For
            // example, "0.5" gives true, "2.0" gives false, and unparsable text gives false.
            return seconds <= 0.8;
        }
    }
}
