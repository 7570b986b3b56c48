using System;
using System.Linq;
using System.Reflection;

namespace DravaFen.Services
{
    /// <summary>
    /// The product that this build of the program is: its SKU and its title.
    /// </summary>
    public partial class SKUService
    {
        private static readonly Lazy<VideoCardService> videoCard = new Lazy<VideoCardService>(() => new VideoCardService());

        /// <summary>
        /// The SKU that the program is built as (the build's Sku property, localmediacapture by
        /// default): recording of each channel and the grid, clips, RTSP output, Rayfin and
        /// inspection. The inspection web servers take the grid and clip recordings, which the
        /// start registers only with local media capture.
        /// </summary>
        public static string Sku { get; } = typeof(SKUService).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "Sku").Value;

        public static string ApplicationTitle { get; } = "SoldeNia DVR+O";

        /// <summary>
        /// The short name the Rayfin ROM matching and the event log sources use.
        /// </summary>
        public static string ApplicationAbbrev { get; } = "DVR+O";

        /// <summary>
        /// The download container of this product's installers; the environment's suffix is added
        /// to it.
        /// </summary>
        public static string Container { get; } = "dvro";

        public static string ManualFilename { get; } = "DVR+O Manual.pdf";

        /// <summary>
        /// Empty, so the layout follows the number of channels.
        /// </summary>
        public static string Layout { get; } = string.Empty;

        /// <summary>
        /// The least number of channels; a licence can give more.
        /// </summary>
        public static int NumberOfInputs { get; } = 1;

        /// <summary>
        /// The licence is read from the licence runtime and checked at start: without a valid
        /// licence the program gets no channels.
        /// </summary>
        public static bool UseCodeMeter { get; } = true;

        /// <summary>
        /// The product codes of the licences that belong to this product.
        /// </summary>
        public static uint[] CodemeterProductCode { get; } = { 1000 };

        public static bool AllowOnlyRentalAssets { get; } = false;

        public static bool ShowOverlay { get; } = true;

        public static bool ShowDataOutput { get; } = true;

        /// <summary>
        /// The profile API's controller takes the ClientIOService, which the start registers only
        /// with streaming.
        /// </summary>
        public static bool UseProfiles => ShowStreaming;

        /// <summary>
        /// The GPU H.264 encoder is offered on machines with a Quadro video card.
        /// </summary>
        public static bool HasGPU_h264 => videoCard.Value.IsQuadro;
    }
}
