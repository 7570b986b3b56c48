/*
 * Controls Android devices reached by IP over ADB by starting the bundled adb.exe with built
 * argument strings and reading its output back as lines or raw bytes. Most public operations first
 * call EstablishConnection, which reads `adb devices`, restarts the adb server when the target is
 * listed offline and runs `adb connect` on port 5555, trying up to three times. The private
 * Execute, ExecuteAndOutputToConsole, ExecuteAndReturn and ExecuteRawAndReturn helpers each run
 * their process inside ProcessLock, so those adb calls happen one after another. SendBytes and
 * StartStream start their processes outside that lock. SecurePush and SendBytes check a transfer
 * by comparing a local MD5 with md5sum run on the device.
 */
using SymeBex.Enums;
using SymeBex.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Threading;
using System.Linq;
using SoldeNia.Core.Desktop.Helpers;

namespace SoldeNia.Core.Desktop.Communicators
{
    /// <summary>
    /// Holds no per-device state: every call names its target IP, and the device list is read again
    /// from adb each time a connection is checked.
    /// </summary>
    public static class ADB
    {
        /// <summary>
        /// Full path of the adb executable used for every launch, in a SoldeNiaSoftwareUpdate
        /// folder under the application base directory.
        /// </summary>
        private static readonly string BinaryDirectory = $"{AppDomain.CurrentDomain.BaseDirectory}SoldeNiaSoftwareUpdate\\adb.exe";

        /// <summary>
        /// Number of connect attempts EstablishConnection makes before it returns false.
        /// </summary>
        private static readonly int MaxRetry = 3;

        /// <summary>
        /// Bytes of payload carried by each `echo` command in SendBytes.
        /// </summary>
        private const int BufferSize = 256;

        /// <summary>
        /// Shared by the private Execute helpers. Each helper holds it until its process exits or
        /// its timeout runs out, so a long adb command delays every other command run through them.
        /// </summary>
        private static readonly object ProcessLock = new object();

        /// <summary>
        /// TCP port appended to the address in `adb connect`; 5555 is the usual port for ADB over
        /// the network.
        /// </summary>
        private const int Port = 5555;

        #region External ADB Controls

        /// <summary>
        /// Runs `adb disconnect` with no device selector, through the overload that waits for exit
        /// and keeps no output.
        /// </summary>
        public static void Disconnect() => Execute("disconnect");

        /// <summary>
        /// Initiates a connection with the target device.
        /// </summary>
        /// <param name="ip">The ip address of the camera/device.</param>
        /// <returns></returns>
        public static bool EstablishConnection(IPAddress ip)
        {
            // Returns true as soon as an online entry in `adb devices` matches ip. A matching
            // offline entry triggers Restart (close processes, kill server, start server) and the
            // scan goes on, so that pass returns false unless another matching entry is online.
            bool CheckConnection()
            {
                foreach (Device device in Devices())
                {
                    if (device.Address.Equals(ip))
                    {
                        if (device.Offline)
                        {
                            Restart();
                        }
                        else
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            bool success = false;
            int tries = 0;
            // Trace with MaxRetry 3: check fails, connect (1); check fails, connect (2); check
            // fails, connect (3); then tries is 3 and the loop ends, so the result is that of the
            // check made before the third connect. If the first check succeeds, no connect is
            // issued.
            while (!success && tries < MaxRetry)
            {
                success = CheckConnection();
                if (!success)
                {
                    Connect(ip);
                    tries++;
                }
            }

            return success;
        }

        public static void FormatMedia(IPAddress address, RayfinExternalStorageType type)
        {
            // Only Mixed is accepted; any other type throws before a command is sent to the
            // device.
            if (!type.Equals(RayfinExternalStorageType.Mixed))
            {
                throw new NotImplementedException("Not yet implemented, currently only mixed type is supported");
            }

            // The first line printed by `sm list-disks` is used as the disk id. No output means
            // there is no card to partition.
            var disk = Shell(address, "sm list-disks").FirstOrDefault();
            if (string.IsNullOrEmpty(disk))
            {
                throw new InvalidOperationException("Camera doesn't contain a SD card.");
            }

            // Repartitions that disk as mixed, then reads the layout back through GetStorageType
            // and throws if it does not report Mixed.
            Shell(address, $"sm partition {disk} mixed 10");
            if (GetStorageType(address) != type)
            {
                throw new InvalidDataException("There was a problem formatting the storage, please power cycle and try again.");
            }
        }

        public static string GetMountPoint(IPAddress address, RayfinExternalStorageType type)
        {
            // Mixed has no single mount point, so it is rejected. External maps to /mnt/media_rw
            // and every other type to /mnt/expand.
            if (type == RayfinExternalStorageType.Mixed) throw new NotImplementedException("If you want to get both storage types you can call this method twice");
            var dir = type.Equals(RayfinExternalStorageType.External) ? "/mnt/media_rw" : "/mnt/expand";

            // The first entry listed in that directory is taken as the volume. The result is the
            // directory, a slash and that entry.
            var mountPoint = Shell(address, $"ls {dir}").FirstOrDefault();
            if (string.IsNullOrEmpty(mountPoint))
            {
                throw new InvalidDataException($"Could not find mount point at {dir}");
            }

            return dir + "/" + mountPoint;
        }

        public static void GetProp(string key, IPAddress ip)
        {
            // Goes straight to ExecuteAndReturn, with no connection check. First() throws
            // InvalidOperationException when adb prints no line.
            var value = ExecuteAndReturn($"-s {ip} shell getprop {key}").First().TrimEnd();
        }

        public static RayfinExternalStorageType GetStorageType(IPAddress address)
        {
            // Connects first. The first `sm list-disks` line must match disk:N,M, and N is kept:
            // "disk:179,64" gives 179.
            EstablishConnection(address);
            Regex diskPattern = new Regex(@"disk\:(\d+)\,\d+");
            string diskMatch = Shell(address, $"sm list-disks").FirstOrDefault();
            var match = diskPattern.Match(diskMatch);
            if (!match.Success)
            {
                throw new InvalidOperationException("No SD card was detected in camera!");
            }

            int disk = int.Parse(match.Groups[1].Value);
            // Both greps run inside the device shell because the whole pipeline is quoted. Both
            // volumes present gives Mixed, only public gives External, only private gives
            // Internal, and neither throws InvalidDataException.
            string publicMatch = Shell(address, $"sm list-volumes | grep public:{disk}").FirstOrDefault();
            string privateMatch = Shell(address, $"sm list-volumes | grep private:{disk}").FirstOrDefault();
            bool hasPublic = !string.IsNullOrEmpty(publicMatch);
            bool hasPrivate = !string.IsNullOrEmpty(privateMatch);
            if (hasPublic && hasPrivate)
            {
                return RayfinExternalStorageType.Mixed;
            }

            if (hasPublic)
            {
                return RayfinExternalStorageType.External;
            }

            if (hasPrivate)
            {
                return RayfinExternalStorageType.Internal;
            }

            throw new InvalidDataException("Rayfin SD card is not mounted.");
        }

        /// <summary>
        /// Install Method that checks for apk before installation to make sure it's not irreperably corrupt
        /// </summary>
        /// <param name="apk"></param>
        /// <param name="ip"></param>
        /// <param name="forceInstall"></param>
        public static void Install(FileInfo apk, IPAddress ip, bool forceInstall = false)
        {
            // Execute checks the connection again before it runs. forceInstall adds -r, which
            // makes adb replace a package that is already installed.
            EstablishConnection(ip);
            if (!forceInstall)
            {
                Execute($"install \"{apk}\"", ip);
            }
            else
            {
                Execute($"install -r \"{apk}\"", ip);
            }
        }

        /// <summary>
        /// Install Method for the SoldeNiaRayfin App that verifies APK value is correct before install.
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="apk"></param>
        public static void InstallRayfinAPK(IPAddress ip, FileInfo apk)
        {
            EstablishConnection(ip);

            // Installs only when RayfinHelper.CheckApp returns true for this package name and the
            // APK's path. Otherwise nothing is sent and InvalidDataException is thrown. No -r flag
            // is passed here.
            if (RayfinHelper.CheckApp("SoldeNiaRayfin.SoldeNiaRayfin", new Uri(apk.FullName), ""))
            {
                Execute($"install \"{apk}\"", ip);
            }
            else
            {
                throw new InvalidDataException($"Could not install software, Corrupt Rayfin package");
            }
        }

        public static void KillServer()
        {
            // The output lines are collected and then discarded.
            ExecuteAndReturn($"kill-server");
        }

        public static void Pull(string path, DirectoryInfo destination, IPAddress ip, int timeout = 0)
        {
            EstablishConnection(ip);
            // timeout is in milliseconds, and 0 waits until adb exits. This Execute overload
            // captures no output and returns nothing the caller could check.
            Execute($@"-s {ip} pull ""{path}"" ""{destination.FullName}""", timeout);
        }

        [Obsolete("Push is deprecated, please use SecurePush instead.")]
        public static void Push(FileInfo file, string destination, IPAddress ip, int timeout = 0)
        {
            EstablishConnection(ip);
            // The local file name is appended to destination, so destination is treated as a
            // remote directory.
            Execute($@"-s {ip} push ""{file.FullName}"" ""{destination}/{file.Name}""", timeout);
        }

        [Obsolete("PushFull is deprecated, please use SecurePush instead.")]
        public static void PushFull(FileInfo file, string destination, IPAddress ip, int timeout = 0)
        {
            EstablishConnection(ip);
            // destination is used as the full remote path, unlike Push.
            Execute($@"-s {ip} push ""{file.FullName}"" ""{destination}""", timeout);
        }

        public static void Reboot(IPAddress ip)
        {
            Execute("reboot", ip);
        }

        public static void Restart()
        {
            // Leftover adb.exe processes are closed before kill-server and start-server bring up a
            // fresh server.
            KillAll();
            KillServer();
            StartServer();
        }
        public static void Root(IPAddress ip)
        {
            // Waits at most 2500 ms. On timeout ExecuteAndReturn returns partial output with a
            // marker line, which is discarded here.
            Execute("root", ip, 2500);
        }

        public static void SecurePush(FileInfo file, string destination, IPAddress ip, int timeout = 0)
        {
            string sChecksumPre = string.Empty;

            //Read MD5 hash.
            var buffer = File.ReadAllBytes(file.FullName);
            using (var md5 = MD5.Create())
            {
                // The MD5 is computed over the whole file in memory. Spaces are removed from the
                // hex text so it can be compared with the hash md5sum prints.
                sChecksumPre = Strings.ByteArrayToHexString(md5.ComputeHash(buffer)).Replace(" ", string.Empty);
            }

            // The push output is echoed to the console as it arrives, then md5sum is run on the
            // pushed path.
            EstablishConnection(ip);
            //Push File.
            ExecuteAndOutputToConsole($@"-s {ip} push ""{file.FullName}"" ""{destination}""");

            //Read MD5 hash.
            var sChecksumPost = ExecuteAndReturn($@"-s {ip} shell md5sum ""{destination}""").FirstOrDefault();
            try
            {
                // md5sum prints the hash, then the path, so the first space-separated token is the
                // hash. If adb returned no line, the value is null, Split throws, and the catch
                // reports it as a checksum mismatch.
                sChecksumPost = sChecksumPost.Split(' ').First();
            }
            catch
            {
                throw new InvalidDataException("ADB file transfer failed, checksums did not match");
            }

            // Compared without regard to case, because the two hex strings may use different
            // letter case.
            if (!sChecksumPre.Equals(sChecksumPost, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new InvalidDataException("ADB file transfer failed, checksums did not match");
            }
        }

        public static void SendBytes(byte[] data, string destination, IPAddress cameraIP)
        {
            EstablishConnection(cameraIP);

            double TransferStatus = 0;

            // Check MD5...
            string md5;
            using (var md = MD5.Create())
            {
                md5 = Strings.ByteArrayToHexString(md.ComputeHash(data)).Replace(" ", string.Empty);
            }

            if (string.IsNullOrEmpty(md5))
            {
                throw new InvalidDataException("The file must not be empty");
            }

            // Writes data by typing commands into one `adb shell` session instead of using push.
            // Chunk count is Length/256 + 1: 600 bytes gives 3 runs of 256, 256 and 88 bytes. 512
            // bytes also gives 3 runs, and the last one writes zero bytes, which appends nothing.
            int numRuns = (data.Length / BufferSize) + 1;
            int numBytesLeft = data.Length;

            // The timer fires on a thread-pool thread and prints TransferStatus every 125 ms. The
            // leading \r overwrites the same console line, while the loop below updates the value.
            var transferProgressTimer = new System.Timers.Timer(125);
            transferProgressTimer.Elapsed += (s, e) =>
            {
                Console.Write($"\rTransferring {TransferStatus:0.0}%   ");
            };
            transferProgressTimer.AutoReset = true;
            transferProgressTimer.Start();

            var stopWatch = Stopwatch.StartNew();
            // Started outside ProcessLock, with only stdin redirected.
            using (Process subProcess = new Process())
            {
                subProcess.StartInfo.FileName = BinaryDirectory;
                subProcess.StartInfo.Arguments = $"-s {cameraIP} shell";
                subProcess.StartInfo.UseShellExecute = false;
                subProcess.StartInfo.RedirectStandardInput = true;
                subProcess.Start();
                var stdInput = @subProcess.StandardInput; // Open stdin

                for (int i = 0; i < numRuns; i++)
                {
                    int NumBytesToWrite = BufferSize;
                    // Bytes still unsent at the start of run i, so the last run writes only what
                    // is left.
                    int numBytesLeftForRun = numBytesLeft - (i * BufferSize);
                    if (numBytesLeftForRun < BufferSize)
                    {
                        NumBytesToWrite = numBytesLeftForRun;
                    }

                    var OffsetInTotal = BufferSize * i;

                    // Reserves four characters for each byte's `\x` escape plus the two quotes.
                    StringBuilder sb = new StringBuilder(NumBytesToWrite * 4 + 2);
                    sb.Append("'");

                    for (int j = 0; j < NumBytesToWrite; j++)
                    {
                        string text = data[j + OffsetInTotal].ToHexString();
                        sb.Append($"\\x{text}");
                    }

                    sb.Append("'");

                    // The first chunk uses > to create or truncate the file, and later chunks use
                    // >> to append. `echo -n -e` expands the escapes and adds no newline, so only
                    // the payload bytes are written.
                    var shellCommand = $"echo -n -e {sb.ToString()} {(i == 0 ? ">" : ">>")} {destination}";
                    stdInput.WriteLine(shellCommand);

                    // Progress is i/(numRuns+1). For numRuns 3 it shows 0, 25 and 50, and it
                    // becomes 100 only after the shell exits.
                    TransferStatus = Math.Round(((double)i / (double)(numRuns + 1)) * 100, 2);
                }
                // Closing stdin ends the shell session, so WaitForExit returns once the queued
                // commands have run.
                stdInput.Close(); // Close stdin
                subProcess.WaitForExit();
                TransferStatus = 100;
            }
            stopWatch.Stop();
            transferProgressTimer.Stop();

            Console.Write($"\rTransferring {TransferStatus:0.0}%   ");

            // Verified through the public Shell, which reconnects first. The first token of
            // md5sum's output must match the local hash, ignoring case, or InvalidDataException is
            // thrown.
            var output = Shell($"md5sum {destination}", cameraIP).First().Split(' ').First();
            if (output.Equals(md5, StringComparison.InvariantCultureIgnoreCase))
            {
                var speed = data.Length / Math.Max(1, stopWatch.ElapsedMilliseconds / 1000);
            }
            else
            {
                throw new InvalidDataException("ADB file transfer failed, checksums did not match");
            }
        }

        public static void SetProp(string key, string value, IPAddress ip)
        {
            // Uses the Execute overload with no connection check and no captured output.
            Execute($"-s {ip} shell \"setprop {key} {value} \"");
        }

        public static List<string> Shell(string command, IPAddress target)
        {
            // Connects first, then wraps the command in quotes as one shell argument. Returns the
            // stdout lines, waiting until adb exits.
            return Execute($"shell \"{command}\"", target);
        }

        public static byte[] ShellRaw(IPAddress address, string command)
        {
            // Returns stdout as bytes for binary output, with no connection check.
            return ExecuteRawAndReturn($" -s {address} shell \"{command}\"");
        }

        public static void StartServer()
        {
            ExecuteAndReturn($"start-server");
        }
        public static void StartStream(Process process, IPAddress target, int width, int height, int bitrate)
        {
            EstablishConnection(target);

            // The caller supplies and owns the Process and must read its StandardOutput, which
            // carries the raw H.264 stream. The method returns right after Start and does not
            // wait.
            string exec = $"-s {target} exec-out screenrecord --size={width}x{height} --bit-rate={bitrate} --time-limit=31536000 --output-format=h264 -";

            process.StartInfo.FileName = BinaryDirectory;
            process.StartInfo.Arguments = exec;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.UseShellExecute = false;
            process.Start();
        }

        public static void Uninstall(string package, IPAddress ip)
        {
            EstablishConnection(ip);
            // The uninstall output is collected but not examined.
            Shell($"pm uninstall {package}", ip);
        }
        #endregion External ADB Controls

        #region Utilities

        /// <summary>
        /// Output is ignored. EstablishConnection decides success by reading the device list again.
        /// </summary>
        private static void Connect(IPAddress target) => ExecuteAndReturn($"connect {target}:{Port}");

        private static List<Device> Devices()
        {
            var devices = ExecuteAndReturn("devices");
            List<Device> deviceList = new List<Device>();
            foreach (var device in devices)
            {
                if (device.Contains("::"))
                {
                    // An entry counts as offline when its line contains "offline".
                    deviceList.Add(new Device(IPAddress.Parse(device.Split('\t')[0]), device.Contains("offline")));
                }
                else if (device.Contains(":"))
                {
                    deviceList.Add(new Device(IPAddress.Parse(device.Split(':')[0]), device.Contains("offline")));
                }
            }

            return deviceList;
        }

        private static List<string> Execute(string command, IPAddress ip, int timeout = 0)
        {
            EstablishConnection(ip);
            // Connects, then selects the device with -s. Returns the output lines, or partial
            // lines plus a marker if the timeout passes.
            return ExecuteAndReturn($"-s {ip} {command}", timeout);
        }

        /// <summary>
        /// Uses a timeout of 0, so it waits until adb exits.
        /// </summary>
        private static void Execute(string command) => Execute(command, 0);

        /// <summary>
        /// Output is not redirected. With a positive timeout it stops waiting after that many
        /// milliseconds and releases the lock even if adb is still running.
        /// </summary>
        private static void Execute(string command, int timeout)
        {
            lock (ProcessLock)
            {
                Process subProcess = new()
                {
                    StartInfo =
                    {
                        FileName = BinaryDirectory,
                        Arguments = command,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    }
                };
                subProcess.Start();
                if (timeout > 0)
                {
                    subProcess.WaitForExit(timeout);
                }
                else
                {
                    subProcess.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Echoes stdout and stderr lines as they arrive. With useSameLine, each line starts with
        /// \r and spaces and overwrites the previous one; otherwise each line ends with a newline.
        /// Waits until adb exits.
        /// </summary>
        private static void ExecuteAndOutputToConsole(string command, bool useSameLine = true)
        {
            lock (ProcessLock)
            {
                Process subProcess = new()
                {
                    StartInfo =
                    {
                        FileName = BinaryDirectory,
                        Arguments = command,
                        CreateNoWindow = false,

                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false
                    }
                };

                using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
                using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
                {
                    subProcess.OutputDataReceived += (sender, e) =>
                    {
                        if (e.Data == null)
                        {
                            outputWaitHandle.Set();
                        }
                        else
                        {
                            Console.Write((useSameLine ? "\r   " : "") + e.Data + (useSameLine ? "" : "\n"));
                        }
                    };
                    subProcess.ErrorDataReceived += (sender, e) =>
                    {
                        if (e.Data == null)
                        {
                            errorWaitHandle.Set();
                        }
                        else
                        {
                            Console.Write((useSameLine ? "\r   " : "") + e.Data + (useSameLine ? "" : "\n"));
                        }
                    };

                    // Start process, output read, wait
                    subProcess.Start();
                    subProcess.BeginOutputReadLine();
                    subProcess.BeginErrorReadLine();
                    subProcess.WaitForExit();
                }
            }
        }

        private static List<string> ExecuteAndReturn(string command, int timeout = 0)
        {
            lock (ProcessLock)
            {
                Process subProcess = new()
                {
                    StartInfo =
                    {
                        FileName = BinaryDirectory,
                        Arguments = command,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        UseShellExecute = false
                    }
                };

                List<string> returnData = new();
                subProcess.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        // Lines arrive on a reader thread, so the list is locked while it is
                        // filled and while it is copied below.
                        lock (returnData)
                        {
                            returnData.Add(e.Data);
                        }
                    }
                };

                subProcess.Start();
                subProcess.BeginOutputReadLine();
                if (timeout > 0)
                {
                    subProcess.WaitForExit(timeout);
                }
                else
                {
                    subProcess.WaitForExit();
                }

                // If adb is still running after the timeout, it is left running. A copy of the
                // lines read so far, with a final "Process execution timed out" line, is returned,
                // and the reader can keep filling the original list.
                if (!subProcess.HasExited)
                {
                    List<string> partialData;
                    lock (returnData)
                    {
                        partialData = new List<string>(returnData);
                    }
                    partialData.Add("Process execution timed out");
                    return partialData;
                }

                // Lets the asynchronous reader deliver its last lines.
                subProcess.WaitForExit();

                return returnData;
            }
        }

        private static byte[] ExecuteRawAndReturn(string command, int timeout = 0)
        {
            lock (ProcessLock)
            {
                Process subProcess = new()
                {
                    StartInfo =
                    {
                        FileName = BinaryDirectory,
                        Arguments = command,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        UseShellExecute = false
                    }
                };

                List<byte> returnData = new();
                subProcess.Start();

                // With a positive timeout it only waits and returns an empty array, without
                // reading any output.
                if (timeout > 0)
                {
                    subProcess.WaitForExit(timeout);
                    return returnData.ToArray();
                }

                using (MemoryStream rawOutput = new MemoryStream())
                {
                    // Stdout is read to the end before WaitForExit, so the child cannot block on a
                    // full output pipe.
                    subProcess.StandardOutput.BaseStream.CopyTo(rawOutput);
                    returnData.AddRange(rawOutput.ToArray());
                }

                subProcess.WaitForExit();

                return returnData.ToArray();
            }
        }

        private static void KillAll()
        {
            // Closes every adb.exe process through SystemCommandHelper, not only ones started
            // here.
            SystemCommandHelper.CloseAllProcesses("adb.exe");
        }

        /// <summary>
        /// Unlike the public Shell, this one has no connection check and takes the address first.
        /// </summary>
        private static List<string> Shell(IPAddress address, string command) => ExecuteAndReturn($" -s {address} shell \"{command}\"");

        #endregion Utilities

        #region Classes and Structures

        /// <summary>
        /// One parsed line of `adb devices`: the device address and whether it was listed offline.
        /// </summary>
        internal class Device
        {
            public Device(IPAddress address, bool offline)
            {
                Address = address;
                Offline = offline;
            }
            public IPAddress Address { get; set; }
            public bool Offline { get; set; }
        }
        #endregion Classes and Structures
    }
}
