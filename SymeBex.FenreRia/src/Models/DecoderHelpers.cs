/*
 * Works out from WMI hardware names whether Intel QuickSync or an NVIDIA GPU can hardware-decode
 * H.264 and H.265, and declares Media Foundation imports. The QuickSync checks read each
 * processor's Name from Win32_Processor and pass the first Intel name to a regex check on its
 * model number. The NVIDIA checks read each Win32_VideoController Description through
 * GetGraphicsCards. Each description goes to a per-card check that tries the consumer GeForce
 * pattern first, then the professional Quadro or NVIDIA pattern. The per-card checks take plain
 * strings, so any card name can be tested without touching WMI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SymeBex.FenreRia.Models
{
    public static partial class DecoderHelper
    {
        // Dll for windows Media Foundation
        [DllImport(@"mfplat.dll", PreserveSig = false)]
        public static extern void MFStartup(uint version);

        /// <summary>
        /// With PreserveSig false, a failing HRESULT from these imports is raised as an exception
        /// rather than returned.
        /// </summary>
        [DllImport(@"mfplat.dll", PreserveSig = false)]
        public static extern void MFShutdown();

        [DllImport("mfapi.dll", PreserveSig = false)]
        public static extern void MFCreateMediaType(out IMFMediaType mediaType);

        [DllImport("mfapi.dll", PreserveSig = false)]
        public static extern void MFCreateVideoDecoder(IMFMediaType mediaType, out IMFVideoDecoder decoder);

        /// <summary>
        ///  Gets whether Quicksync is supported
        /// </summary>
        /// <returns></returns>
        public static bool IsQuickSyncSupported()
        {
            // A WMI failure, or a parse exception from the model check, lands in the empty catch,
            // and the method returns false.
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
                // Returns on the first processor whose name contains "Intel" or "Xenon".
                // Processors with neither are skipped, and if none match the result is false.
                foreach (ManagementObject obj in searcher.Get())
                {
                    string name = obj["Name"].ToString();
                    if (name.Contains("Intel"))
                    {
                        return IsIntelCpuWithQuickSync(name);
                    }
                    else if (name.Contains("Xenon")) return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        public static bool CanQuicksyncDecodeH264()
        {
            // H.264 support is taken to be exactly the general QuickSync check.
            return IsQuickSyncSupported();
        }

        public static bool CanQuicksyncDecodeH265()
        {
            try
            {
                // Same WMI scan as IsQuickSyncSupported, but an Intel name goes to the HEVC model
                // check instead.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
                foreach (ManagementObject obj in searcher.Get())
                {
                    string name = obj["Name"].ToString();
                    if (name.Contains("Intel"))
                    {
                        return IsIntelCpuWithQuickSyncHEVC(name);
                    }
                    else if (name.Contains("Xenon")) return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Groups: 1 is an optional word before the number, such as GTX or RTX; 2 is the rest of
        /// the model; 3 its leading digits; and 4 a trailing word. For "GeForce GTX 1080 Ti" they
        /// are GTX, "1080 Ti", 1080 and Ti. Everything after "GeForce" plus whitespace is optional,
        /// so any such name matches.
        /// </summary>
        private const string NvidiaConsumerCardsPattern = @"GeForce\s(?:([a-zA-Z]+)\s)?((\d+)?\s?(\w+)?)";
        public static bool CanNvidiaDecodeH264()
        {
            // GetGraphicsCards is enumerated lazily, and Any stops at the first card that passes.
            // WMI exceptions are not caught here and reach the caller.
            return GetGraphicsCards().Any(g => CanNvidiaDecodeH264(g));
        }

        /// <summary>
        /// Groups: 1 is Quadro or NVIDIA, 4 the model text after it, and 5 the digits ending that
        /// model. For "Quadro K4000", 4 is K4000 and 5 is 4000.
        /// </summary>
        private const string NvidiaProfessionalCardsPattern = @"((Quadro)|(NVIDIA))\s([a-zA-Z]+\s?[a-zA-Z]?(\d+))";
        public static bool CanNvidiaDecodeH265()
        {
            return GetGraphicsCards().Any(g => CanNvidiaDecodeH265(g));
        }

        public static bool CanNvidiaDecodeH264(string gpu)
        {
            // A consumer-pattern match decides the result on its own; only names it misses reach
            // the Titan and professional checks.
            Match match = Regex.Match(gpu, NvidiaConsumerCardsPattern);

            if (match.Success)
            {
                // With no leading word, numbers 830 to 945 are rejected, and an MX model passes
                // only if it is exactly MX550. Any other case falls through to true.
                if (string.IsNullOrEmpty(match.Groups[1].Value))
                {
                    // Match has single name like "GT" or "GTS"
                    _ = int.TryParse(match.Groups[3].Value, out int num);
                    // Check if it's a 800 series
                    if (num >= 830 && num <= 945) return false;
                    // Check if its a MX series
                    else if (match.Groups[2].Value.StartsWith("MX"))
                    {
                        // https://en.wikipedia.org/wiki/GeForce_16_series
                        return match.Groups[2].Value == "MX550";
                    }
                }
                else if (match.Groups[1].Value == "GTX")
                {
                    // TryParse leaves num at 0 when group 3 is empty, so the range test then
                    // fails.
                    _ = int.TryParse(match.Groups[3].Value, out int num);
                    // A GTX name numbered 920 to 940 with an MX suffix is rejected; other GTX
                    // names pass.
                    if (num >= 920 && num <= 940 && match.Groups[4].Value == "MX") return false;
                }
                else if (match.Groups[1].Value == "RTX")
                {
                    // The MX570 case is rejected only when the full name also contains "MX570 A".
                    if (match.Groups[2].Value == "MX570" && gpu.Contains("MX570 A"))
                    {
                        return false;
                    }
                }
                return true;
            }
            else if (gpu.Contains("GeForce") && gpu.Contains("Titan")) return true;

            match = Regex.Match(gpu, NvidiaProfessionalCardsPattern);
            // Professional names pass unless the model digits are exactly 500 or 520. For example,
            // "Quadro K4000" passes with 4000.
            return match.Success && match.Groups[5].Value != "500" && match.Groups[5].Value != "520";
        }

        private static bool CanNvidiaDecodeH265(string gpu)
        {
            Match match = Regex.Match(gpu, NvidiaConsumerCardsPattern);
            if (match.Success)
            {
                if (string.IsNullOrEmpty(match.Groups[3].Value))
                {
                    // Match has single name like "MX150" or "MX250"
                    if (string.IsNullOrEmpty(match.Groups[2].Value)) return false;
                    return match.Groups[2].Value == "MX550";
                }
                else
                {
                    // Match has two names like "RTX 2080" or "GTX 1080"
                    int num = int.Parse(match.Groups[3].Value);
                    // Numbers from 1000 up pass. Below that, 950 and up or exactly 750 pass unless
                    // the suffix is Ti, so "GeForce GTX 750 Ti" fails.
                    if (num >= 1000) return true;
                    else return (num >= 950 || num == 750) && match.Groups[4].Value != "Ti";
                }
            }
            else if (gpu.Contains("GeForce") && gpu.Contains("Titan"))
            {
                // https://en.wikipedia.org/wiki/GeForce_900_series#GeForce_900
                return true;
            }

            match = Regex.Match(gpu, NvidiaProfessionalCardsPattern);
            // A professional card must first pass the H.264 check, which rules out model digits
            // 500 and 520 here. Its model text must also not start with K or M, so "Quadro K4000"
            // fails on the K.
            if (match.Success)
            {
                // Available in Fermi (released in 2010)
                // https://en.wikipedia.org/wiki/GeForce_900_series
                // https://en.wikipedia.org/wiki/Nvidia_Quadro#Current_Nvidia_Quadro_cards
                if (!CanNvidiaDecodeH264(gpu)) return false;
                // the 'K' character in non-consumer cards means it's
                // for specific enterprise use that may not have hevc decode
                // https://en.wikipedia.org/wiki/Nvidia_Quadro#Quadro_K_series
                if (match.Groups[4].Value.StartsWith("K") || match.Groups[4].Value.StartsWith("M")) return false;
                return true;
            }

            // Names that match neither pattern and are not a GeForce Titan are treated as unable
            // to decode H.265.
            return false;
        }

        /// <summary>
        ///  Returns a list of all the graphics cards installed on the current system.
        /// </summary>
        /// <returns></returns>
        static IEnumerable<string> GetGraphicsCards()
        {
            // The query runs when the sequence is first enumerated, and each controller yields its
            // Description, so two adapters yield two strings.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
            foreach (ManagementObject obj in searcher.Get())
            {
                foreach (var item in obj.Properties)
                {
                    if (item.Name == "Description")
                    {
                        yield return item.Value.ToString();
                    }
                }
            }
        }

        private static bool IsIntelCpuWithQuickSync(string cpuName)
        {
            // Group 1 is the digits after "i" and group 2 the digits after the hyphen, compared as
            // whole numbers. "Core i7-8700K" gives 7 and 8700.
            string pattern = @"i(\d+)-(\d+)";
            Match match = Regex.Match(cpuName, pattern);
            if (!match.Success) return false;

            // 3rd gen or later (Ivy Bridge, Sandy Bridge) is supported for H.264 only
            if (int.Parse(match.Groups[1].Value) >= 3 && int.Parse(match.Groups[2].Value) >= 2)
            {
                // Reached when group 1 is at least 3 and group 2 at least 2, so i7-8700K passes on
                // 7 and 8700.
                return true;
            }

            return false;
        }

        private static bool IsIntelCpuWithQuickSyncHEVC(string cpuName)
        {
            string pattern = @"i(\d+)-(\d+)";
            Match match = Regex.Match(cpuName, pattern);
            if (!match.Success) return false;

            // 6th Gen (Skylake) other Intel decoders of other generations do not support HEVC Main 10 Profile
            // H.265 full on gen 9 (Iris 520)
            if (int.Parse(match.Groups[1].Value) >= 3 && int.Parse(match.Groups[2].Value) >= 6 ||
                int.Parse(match.Groups[1].Value) >= 9 && int.Parse(match.Groups[2].Value) >= 8)
            {
                // Reached when group 1 is at least 3 with group 2 at least 6, or group 1 is at
                // least 9 with group 2 at least 8. i7-8700K passes the first test.
                return true;
            }

            return false;
        }
    }
}
