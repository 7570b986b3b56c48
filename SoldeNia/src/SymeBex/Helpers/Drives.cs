using System.IO;

namespace SymeBex.Helpers
{
    public static class Drives
    {
        /// <summary>
        /// Free space as a fraction of the drive's size: 0.25 when a quarter is free.
        /// </summary>
        public static double DrivePercentRemaining(DriveInfo drive)
        {
            return (double)drive.AvailableFreeSpace / drive.TotalSize;
        }

        /// <summary>
        /// True for a drive that is ready to be read and written.
        /// </summary>
        public static bool IsValidDrive(DriveInfo drive)
        {
            return drive.IsReady;
        }
    }
}
