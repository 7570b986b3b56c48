/*
 * Holds a shared, settable list of drive entries, each pairing a drive name with a count of
 * recordings.
 */
using System.Collections.Generic;
using System.IO;

namespace SymeBex.DVROverlay
{
    public static class BlackBox
    {
        public static List<BlackBoxDrive> BlackBoxDrives { get; set; } = new List<BlackBoxDrive>();

        private static readonly List<FileInfo> videos = new List<FileInfo>();
    }

    public class BlackBoxDrive
    {
        public int AmountRecording { get; set; }

        public string Name { get; set; }
    }
}
