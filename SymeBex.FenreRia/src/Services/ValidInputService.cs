/*
 * Provides the capture device names treated as valid through a lazily created single instance. The
 * built-in list is replaced by the lines of validdevices.txt, resolved against the working
 * directory, when that file exists and has at least one line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SymeBex.FenreRia.Services
{
    public class ValidInputService
    {
        private ValidInputService()
        {
            if (!File.Exists("validdevices.txt")) return;
            // Only trailing whitespace is trimmed, and empty lines are kept.
            IEnumerable<string> devices = File.ReadAllLines("validdevices.txt")
                .Select(d => d.TrimEnd());
            if (!devices.Any()) return;
            ValidCaptureDevices = devices;
        }

        public static ValidInputService Instance => instance.Value;

        /// <summary>
        /// Lazy builds the instance once, on first access to Instance.
        /// </summary>
        private static readonly Lazy<ValidInputService> instance = new Lazy<ValidInputService>(() => new ValidInputService());

        public IEnumerable<string> ValidCaptureDevices { get; private set; } = new string[] {
            "decklink", "intensity", "osprey", "vidbox",  "usb",  "pro capture"};
    }
}
