/*
 * Feature switches for channel setup, each computed from the Sku string every time it is read, so
 * a changed Sku takes effect on the next read. Most are equality tests; the "is not" forms list
 * the SKUs that turn a feature off and are true for every other value.
 */
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Core.Interfaces;
using SoldeNia.WPF.Converters;

namespace DravaFen.Services
{
    public partial class SKUService
    {
        /// <summary>
        /// True for every value but "representative", so every SKU where ShowRayfinOnly holds also
        /// has ShowRayfin.
        /// </summary>
        public static bool ShowRayfin => Sku != "representative";
        public static bool ShowRayfinOnly => Sku is "api" or "full_embedded";
        public static bool ShowMobilePro => Sku is "mobile";
        public static bool ShowVanilla => Sku is "vanilla";
        public static bool ShowEdgeInput => Sku is "edge";
        public static bool ShowVisionMonitor => Sku is "vision_monitor";
        /// <summary>
        /// "full_embedded" turns on both this and ShowRayfinOnly, while "edge" reaches it through
        /// ShowEdgeInput.
        /// </summary>
        public static bool ShowEdgeDefault => ShowEdgeInput || Sku is "vision_monitor" or "full_embedded";

        /// <summary>
        /// A negated pattern also matches null, so an unset Sku counts as showing inspection.
        /// </summary>
        public static bool ShowInspection => Sku is not ("mobile" or "vision_monitor" or "edge");

        public static bool ShowVideoOutput => Sku == "mobile";
        public static bool ShowRTSPOutput => Sku is "localmediacapture" or "representative";

        public static bool ShowStreaming => Sku is not ("edge" or "localmediacapture");

        public static bool ShowBlackbox => Sku is not ("edge" or "localmediacapture");
        public static bool ShowRecording => Sku is "vanilla";

        public static bool ShowLocalMediaCapture => Sku is "localmediacapture" or "representative";

        public static bool ShowStreamFunctions => Sku is not ("edge" or "localmediacapture");

        public static bool ShowScreenCapture => Sku == "mobile";
        public static bool ShowSeaView => Sku is not ("edge" or "vanilla" or "localmediacapture");
        public static bool ShowOrphie => Sku is not ("edge" or "vision_monitor" or "localmediacapture");

        /// <summary>
        /// Timecode, audio and data smoothing share the exclusions of streaming, blackbox and
        /// stream functions: off only for "edge" and "localmediacapture".
        /// </summary>
        public static bool IsTimecodeEnabled => Sku is not ("edge" or "localmediacapture");
        public static bool IsAudioEnabled => Sku is not ("edge" or "localmediacapture");
        public static bool IsDataSmootherEnabled => Sku is not ("edge" or "localmediacapture");
    }
}
