using System;

namespace DravaFen.Services
{
    /// <summary>
    /// The product that this build of the program is: its SKU and its title.
    /// </summary>
    public partial class SKUService
    {
        private static readonly Lazy<VideoCardService> videoCard = new Lazy<VideoCardService>(() => new VideoCardService());

        /// <summary>
        /// Local media capture: recording of each channel and the grid, clips, RTSP output, Rayfin
        /// and inspection. The inspection web servers take the grid and clip recordings, which the
        /// start registers only with local media capture.
        /// </summary>
        public static string Sku { get; } = "localmediacapture";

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

        public static bool UseProfiles { get; } = false;

        /// <summary>
        /// The GPU H.264 encoder is offered on machines with a Quadro video card.
        /// </summary>
        public static bool HasGPU_h264 => videoCard.Value.IsQuadro;
    }
}
