using System.Collections.Concurrent;

namespace SymeBex.Decklink
{
    /// <summary>
    /// Keeps, for each capture card input, the video format that the card's input detection last
    /// reported. A device with no reported format has no video. One detector serves the process;
    /// no card driver is present in this build, so no format is ever reported to it.
    /// </summary>
    public sealed class DecklinkVideoDetector
    {
        private readonly ConcurrentDictionary<string, string> formats = new ConcurrentDictionary<string, string>();

        private DecklinkVideoDetector()
        {
        }

        public static DecklinkVideoDetector Instance { get; } = new DecklinkVideoDetector();

        public bool DeviceHasVideo(string device)
        {
            return !string.IsNullOrEmpty(GetFormat(device));
        }

        /// <summary>
        /// Returns an empty string for a device with no reported format.
        /// </summary>
        public string GetFormat(string device)
        {
            return formats.TryGetValue(device, out var format) ? format : string.Empty;
        }
    }
}
