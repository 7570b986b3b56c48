using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.PortableExecutable;
using System.Threading.Tasks;

namespace SymeBex.Helpers
{
    public static class SystemCommandHelper
    {
        /// <summary>
        /// Ends every process of the program named, with or without its ".exe". A process that
        /// cannot be ended, or has already ended, is passed over.
        /// </summary>
        public static void CloseAllProcesses(string processName)
        {
            var name = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? Path.GetFileNameWithoutExtension(processName)
                : processName;

            KillAllProcesses(name);
        }

        /// <summary>
        /// Ends every process of the given name; the running program itself is ended too only
        /// when <paramref name="includeCurrent"/> is set.
        /// </summary>
        public static void KillAllProcesses(string processName, bool includeCurrent = true)
        {
            var current = Environment.ProcessId;
            foreach (var process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    if (!includeCurrent && process.Id == current) continue;
                    try
                    {
                        process.Kill();
                        process.WaitForExit();
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
                    {
                    }
                }
            }
        }

        public static bool IsProcessRunning(string processName) => Process.GetProcessesByName(processName).Length > 0;

        /// <summary>
        /// The time the linker wrote into the assembly's file header, in UTC.
        /// </summary>
        public static DateTime GetLinkerTime(Assembly assembly)
        {
            using var stream = File.OpenRead(assembly.Location);
            using var reader = new PEReader(stream);
            return DateTimeOffset.FromUnixTimeSeconds((uint)reader.PEHeaders.CoffHeader.TimeDateStamp).UtcDateTime;
        }

        /// <summary>
        /// Runs the program with the arguments, without a window, and gives its exit code once it
        /// has ended.
        /// </summary>
        public static async Task<int> RunProcessHidden(string fileName, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            await process.WaitForExitAsync();
            return process.ExitCode;
        }

        /// <summary>
        /// Runs the program with the arguments, without a window, and waits for it to end: gives its
        /// exit code.
        /// </summary>
        public static int RunProcessHiddenAndWait(string fileName, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// Opens the address in the default browser.
        /// </summary>
        public static void OpenUrlInBrowser(string url) => OpenWithDefaultProgram(url);

        /// <summary>
        /// Opens a file, folder or address with the program the system has for it.
        /// </summary>
        public static void OpenWithDefaultProgram(string path)
        {
            using var _ = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
