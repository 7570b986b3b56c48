using System;
using System.ComponentModel;
using System.Diagnostics;

namespace SoldeNia.Core.Desktop.Helpers
{
    public static class Processes
    {
        /// <summary>
        /// Starts the program with its arguments; false when it could not be started.
        /// </summary>
        public static bool StartProcess(string fileName, string arguments)
        {
            try
            {
                return Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }) != null;
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
            {
                return false;
            }
        }
    }
}
