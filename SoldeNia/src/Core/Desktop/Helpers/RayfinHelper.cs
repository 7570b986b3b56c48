/*
 * Drives Android devices from the desktop by starting the adb and fastboot executables from an ADB
 * folder under the current directory. It reads device properties, rewrites configuration files and
 * pushes them, flashes image sets, and installs packages, then steps through apps with scripted
 * taps and key events. Every operation goes through Shell or ShellOut, which rely on
 * ConfigureProcessInfo to choose the executable and working directory. Several public methods call
 * RestartADB first; because that kills the adb server, they then repeat adb connect for serials
 * starting with "192", since the network session would otherwise be gone.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System;
using System.Collections.Generic;
using System.Threading;

namespace SoldeNia.Core.Desktop.Helpers;

public static class RayfinHelper
{
    /// <summary>
    /// Copies the package at location into a Temp folder under a GUID name, then returns true only
    /// when the AndroidManifest.xml inside it contains target. A failed copy returns false rather
    /// than throwing.
    /// </summary>
    public static bool CheckApp(string target, Uri location, string name = "")
    {
        Guid fileName = Guid.NewGuid();
        string folderPath = Directory.GetCurrentDirectory().ToString() + "\\Temp";


        DirectoryInfo di = Directory.CreateDirectory(folderPath);

        try
        {
            File.Copy(location.LocalPath, folderPath + $"\\{fileName}.zip");
        }
        catch
        {
            return false;
        }

        if (CheckApkName(new Uri(folderPath + $"\\{fileName}.zip"), target))
        {
            if (di.Exists)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks to see if device has a memory management system aka an SDCard.
    /// </summary>
    /// <param name="serial"></param>
    /// <returns>True for sucessfuly communicating device is present and installed. False if otherwise.</returns>
    public static bool CheckForSD(string serial)
    {
        // Any output line at all from sm list-disks counts as a disk being present.
        if (ShellOut($"adb -s {serial} shell sm list-disks").Count < 1)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks for vysor process and kills it.
    /// </summary>
    /// <returns>True if any vysor process was found; false otherwise</returns>
    public static bool CheckForVysor()
    {
        // Every matching process is killed, not only the first one.
        if (Process.GetProcessesByName("vysor").Length > 0)
        {
            foreach (Process proc in Process.GetProcessesByName("vysor"))
            {
                proc.Kill();
            }

            return true;
        }

        return false;
    }

    public static bool CheckROM(Uri imageLocation)
    {
        // All six image files must be present in the folder; a single missing file makes the check
        // fail.
        if (File.Exists(imageLocation.LocalPath + "\\boot.img") && File.Exists(imageLocation.LocalPath + "\\cache.img")
            && File.Exists(imageLocation.LocalPath + "\\persist.img") && File.Exists(imageLocation.LocalPath + "\\system.img")
            && File.Exists(imageLocation.LocalPath + "\\userdata.img") && File.Exists(imageLocation.LocalPath + "\\splash.img"))
        {
            return true;
        }

        return false;
    }

    public static bool ConnectToIP(IPAddress ip)
    {
        // Waits at most five seconds for the connect command and does not stop it after that; the
        // half-second pause gives the device list time to update.
        Shell("adb connect " + ip.ToString(), 5000);
        Thread.Sleep(500);

        foreach (string line in ShellOut("adb devices"))
        {
            // In adb devices output, a network device appears as ip:port followed by its state, so
            // a prefix match on the IP finds it.
            if (line.StartsWith(ip.ToString()))
            {
                return true;
            }
        }



        return false;
    }




    /// <summary>
    /// Flashes Device in bootloader mode to version in PATH ROM Directory
    /// </summary>
    public static void FlashDevice(string serial, string imageLocation)
    {
        // Checks the images before touching the device, so an incomplete folder throws before any
        // reboot.
        if (!CheckROM(new Uri(imageLocation)))
        {
            throw new Exception("INVALID ROM");
        }

        RestartADB();

        //REBOOT TO BOOTLOADER
        ShellOut($"adb -s {serial} reboot bootloader");

        //WAIT(Arbitrary)
        Thread.Sleep(5000);

        // The fastboot commands below are run without -s, so exactly one device may be listed;
        // zero or several devices throw instead.
        if (ShellOut("fastboot devices").Count == 1)
        {
            // Each partition is erased and then flashed from the matching image in the folder, and
            // the device reboots only after userdata is written.
            Shell("fastboot erase splash", "ADB");
            Shell($"fastboot flash splash \"{imageLocation}\\splash.img\"", "ADB");
            Shell("fastboot erase boot", "ADB");
            Shell($"fastboot flash boot \"{imageLocation}\\boot.img\"", "ADB");
            Shell("fastboot erase cache", "ADB");
            Shell($"fastboot flash cache \"{imageLocation}\\cache.img\"", "ADB");
            Shell("fastboot erase persist", "ADB");
            Shell($"fastboot flash persist \"{imageLocation}\\persist.img\"", "ADB");
            Shell("fastboot erase system", "ADB");
            Shell($"fastboot flash system \"{imageLocation}\\system.img\"", "ADB");
            Shell("fastboot erase userdata", "ADB");
            Shell($"fastboot flash userdata \"{imageLocation}\\userdata.img\"", "ADB");
            Shell("fastboot reboot", "ADB");
        }
        else
        {
            throw new Exception("Fastboot could not detect any devices in bootloader mode(Or possibly too many).");
        }
    }
    /// <summary>
    /// Reads the String into ipAddress, name, macAddress, boardVersion and outputs true if the upper-cased hostname starts with "RAYFIN" or "SUB"
    /// </summary>
    /// <param name="serial">Input Serial</param>
    /// <param name="ipAddress">Output IP Address</param>
    /// <param name="name">Output hostname</param>
    /// <param name="macAddress">Output MAC</param>
    /// <param name="boardVersion">Output Software Version</param>
    /// <param name="isLocked">True if nothing on the device is listening on port 5555</param>
    /// <param name="isRayfin">Checks to see if name starts with SUB or RAYFIN</param>
    public static void GetProperties(string serial, out string ipAddress, out string name, out string macAddress, out string boardVersion, out bool isLocked, out bool isRayfin)
    {
        isRayfin = false;
        RestartADB();

        // Serials starting with "192" are treated as network addresses and must be reconnected
        // after RestartADB drops the adb server.
        if (serial.StartsWith("192"))
        {
            ShellOut($"adb connect {serial}");
        }

        try
        {
            // Indexing [0] on an empty result throws, and the outer catch turns that into the
            // ERROR/? values.
            name = ShellOut($"adb -s {serial} shell \"getprop net.hostname\"")[0];

            try
            {
                // cut keeps bytes 21-33 of the "inet addr:" line, where the address field falls;
                // no output falls back to the loopback address.
                ipAddress = ShellOut($"adb -s {serial} shell \"ifconfig eth0 | grep 'inet addr:' | cut -b 21-33\"")[0];
            }
            catch
            {
                ipAddress = "127.0.0.1";
            }

            macAddress = ShellOut($"adb -s {serial} shell \"cat /sys/class/net/eth0/address\"")[0];

            string bluetooth = ShellOut($"adb -s {serial} shell getprop net.bt.name")[0];
            if (name.ToUpper().StartsWith("RAYFIN") || name.ToUpper().StartsWith("SUB"))
            {
                isRayfin = true;
            }

            // Prefixes the build number with "Hardware "; SetSettings removes exactly these nine
            // characters again.
            boardVersion = "Hardware " + ShellOut($"adb -s {serial} shell \"getprop ro.build.version.incremental\"")[0];

            // Port 5555 is the adb TCP port; the device counts as locked when netstat shows no
            // line containing that number.
            isLocked = !CheckPort(serial, ipAddress, 5555);
        }
        catch (Exception)
        {
            name = "ERROR";
            macAddress = "?";
            boardVersion = "?";
            isRayfin = false;
            isLocked = false;
            ipAddress = "?";
        }
    }

    /// <summary>
    /// Checks to see if device has Network Connection.
    /// </summary>
    /// <param name="serial"></param>
    /// <returns>False if unable to communicate with device or has no network connection.</returns>
    public static bool HasNetwork(string serial)
    {
        try
        {
            // The address itself is discarded; the method only checks that the eth0 query returned
            // at least one line, since [0] on an empty list throws.
            string tp = ShellOut($"adb -s {serial} shell \"ifconfig eth0 | grep 'inet addr:' | cut -b 21-33\"")[0];
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reboots devices instantly.
    /// </summary>
    /// <param name="serial"></param>
    public static void Reboot(string serial)
    {
        ShellOut($"adb -s {serial} reboot", 1000);
    }

    /// <summary>
    /// Remove Launcher3 and restart device; RUN restart device
    /// </summary>
    /// <param name="serial"></param>
    public static void RemoveLauncher3(string serial)
    {
        // /system must be remounted read-write before Launcher3 can be removed; software.apk is
        // resolved against the ADB working folder.
        Shell($"adb -s {serial} shell mount -o rw,remount /system", "ADB");
        Shell($"adb -s {serial} shell rm -r /system/app/Launcher3", "ADB");
        ShellOut($"adb -s {serial} shell monkey -p com.funkyfresh.samba -c android.intent.category.LAUNCHER 1");
        ShellOut($"adb -s {serial} install software.apk");
        Thread.Sleep(5000);
        Shell($"adb -s {serial} shell reboot", "ADB");
    }

    public static void RestartADB()
    {
        // Kills every adb process, including any server other tools started, so the server
        // restarts from a known state.
        foreach (Process proc in Process.GetProcessesByName("adb"))
        {
            proc.Kill();
        }

        Thread.Sleep(500);

        Shell("adb start-server", "ADB");

        Thread.Sleep(500);

        // adb root restarts the device-side daemon with root rights, which later remount and push
        // steps into /system rely on.
        Shell("adb root", "ADB");
    }
    /// <summary>
    /// Searches using ADB devices command; Returns a list of devices.
    /// </summary>
    /// <returns></returns>
    public static List<string> Search()
    {
        List<string> deviceList = new();
        List<string> devicesSTR = ShellOut("adb devices");
        // Skips the first line (the "List of devices attached" header) and the last line (the
        // blank line adb prints at the end); network devices whose serial starts with "192" are
        // left out.
        for (int i = 1; i < devicesSTR.Count - 1; i++)
        {
            if (!devicesSTR[i].ToString().StartsWith("192"))
            {
                // Each device line is serial, tab, state; only the serial is kept.
                deviceList.Add((devicesSTR[i].Split('\t')[0]));
            }
        }

        return deviceList;
    }

    /// <summary>
    /// Returns without doing anything if any argument is null. Invalid values for the length checks
    /// also return early, but only after ADB has been restarted.
    /// </summary>
    public static void SetSettings(string serial, string? name, string? mac, string? version, bool installSoftware = false)
    {
        if (serial == null || name == null || mac == null || version == null)
        {
            return;
        }

        RestartADB();

        if (serial.StartsWith("192"))
        {
            ShellOut($"adb connect {serial}");
        }

        // Drops the "Hardware " prefix that GetProperties adds; "Hardware 1234" becomes "1234". A
        // string shorter than nine characters throws.
        string tmpVersion = version.Remove(0, 9);
        // PhysicalAddress.Parse accepts the dash form, so "aa:bb:cc:dd:ee:ff" becomes
        // "AA-BB-CC-DD-EE-FF"; any other format throws.
        PhysicalAddress tmpMac = PhysicalAddress.Parse(mac.Replace(':', '-').ToUpper());

        // Names longer than 15 characters and versions longer than 10 characters are rejected
        // before any file is edited.
        if (name.Length > 15 || tmpMac == PhysicalAddress.None || tmpVersion.Length > 10)
        {
            return;
        }

        string shallPath = Directory.GetCurrentDirectory() + "\\ADB\\tmp\\rootme.sh";
        string buildPropPath = Directory.GetCurrentDirectory() + "\\ADB\\build.prop";

        // The line numbers are 1-based and refer to fixed lines in the template script and in
        // build.prop.
        ChangeLine($"ifconfig eth0 hw ether {mac.ToLower()}", shallPath, 8);
        ChangeLine($"setprop net.hostname {name}", shallPath, 10);
        ChangeLine($"setprop ro.build.version.incremental {tmpVersion}", shallPath, 12);
        ChangeLine($"ro.build.version.incremental={tmpVersion}", buildPropPath, 6);

        // The script runs on the device shell, so Windows CRLF line endings have to be reduced to
        // LF before it is pushed.
        ConvertToUnixEOL(shallPath);

        // tmp and build.prop are relative to the ADB working folder, so the files edited above are
        // the ones pushed.
        ShellOut($"adb -s {serial} push tmp /data/local");
        ShellOut($"adb -s {serial} root");
        ShellOut($"adb -s {serial} shell mount -o rw,remount /system");
        ShellOut($"adb -s {serial} push build.prop /system");
        ShellOut($"adb -s {serial} push camera_config.xml /system/etc/camera");
        if (installSoftware)
        {
            ShellOut($"adb -s {serial} install samba.apk");
            ShellOut($"adb -s {serial} install Mono25.apk");
            ShellOut($"adb -s {serial} install mono.apk");
            ShellOut($"adb -s {serial} install supersu.apk");
        }

        // Waits up to three seconds for the reboot command and then returns.
        Shell($"adb -s {serial} reboot", 3000);
    }

    public static void UpdateRayfinService(string serial, string filename)
    {
        RestartADB();

        if (serial.StartsWith("192"))
        {
            ShellOut($"adb connect {serial}");
        }

        // Uninstalls before installing, so a package signed differently can still be installed;
        // the uninstall may fail harmlessly if the package is absent.
        Shell($"adb -s {serial} shell pm uninstall RayfinStartupService.RayfinStartupService", "ADB");

        Shell($"adb -s {serial} install \"{filename}\"", "ADB");
    }

    public static void UpdateRayfinSoftware(string serial, string filename)
    {
        RestartADB();

        if (serial.StartsWith("192"))
        {
            ShellOut($"adb connect {serial}");
        }

        // Same uninstall-then-install order as UpdateRayfinService, applied to a different
        // package.
        Shell($"adb -s {serial} shell pm uninstall SoldeNiaRayfin.SoldeNiaRayfin", "ADB");

        Shell($"adb -s {serial} install \"{filename}\"", "ADB");
    }

    /// <summary>
    /// Automates the app's first-run screens with fixed screen coordinates and delays, so it
    /// depends on the device's resolution and layout. bypassInstall skips only the reinstall; the
    /// UI steps and the mount update still run.
    /// </summary>
    public static void UpdateSamba(string serial, string filename, string deviceName, bool bypassInstall = false)
    {
        // Wakes the screen and clears the immersive-mode policy, so the taps land on visible
        // controls.
        ShellOut($"adb -s {serial} shell input keyevent KEYCODE_WAKEUP");
        ShellOut($"adb -s {serial} shell settings put global policy_control immersive.full=");

        if (!bypassInstall)
        {
            ShellOut($"adb -s {serial} shell pm uninstall com.funkyfresh.samba");
            ShellOut($"adb -s {serial} install \"{filename}\"");
        }

        // monkey with the LAUNCHER category and one event starts the app the way the home screen
        // would.
        ShellOut($"adb -s {serial} shell monkey -p com.funkyfresh.samba -c android.intent.category.LAUNCHER 1");

        Thread.Sleep(6000);

        Shell($"adb -s {serial} shell input tap 540 1775", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input tap 1040 1880", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input tap 274 1800", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input tap 200 200", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input text password", "ADB");
        Thread.Sleep(750);
        // Android key code 66 is ENTER; it is sent twice after each text entry.
        Shell($"adb -s {serial} shell input keyevent 66", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input keyevent 66", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input tap 150 300", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input text soldenia", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input keyevent 66", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input keyevent 66", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input tap 250 500", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input text {deviceName}", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input keyevent 66", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input keyevent 66", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input tap 958 730", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input tap 320 900", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input tap 1330 518", "ADB");
        Thread.Sleep(1500);
        // Key code 20 is DPAD_DOWN and is sent fifteen times; the key code 62 that follows is
        // SPACE.
        Shell($"adb -s {serial} shell input keyevent 20", "ADB");
        Thread.Sleep(300);
        Shell($"adb -s {serial} shell input keyevent 20", "ADB");
        Thread.Sleep(300);
        Shell($"adb -s {serial} shell input keyevent 20", "ADB");
        Thread.Sleep(300);
        Shell($"adb -s {serial} shell input keyevent 20", "ADB");
        Thread.Sleep(300);
        Shell($"adb -s {serial} shell input keyevent 20", "ADB");
        Thread.Sleep(300);
        Shell($"adb -s {serial} shell input keyevent 20", "ADB");
        Thread.Sleep(300);
        Shell($"adb -s {serial} shell input keyevent 20", "ADB");
        Thread.Sleep(300);
        Shell($"adb -s {serial} shell input keyevent 20", "ADB");
        Thread.Sleep(300);
        Shell($"adb -s {serial} shell input keyevent 20", "ADB");
        Thread.Sleep(300);
        Shell($"adb -s {serial} shell input keyevent 20", "ADB");
        Thread.Sleep(300);
        Shell($"adb -s {serial} shell input keyevent 20", "ADB");
        Thread.Sleep(300);
        Shell($"adb -s {serial} shell input keyevent 20", "ADB");
        Thread.Sleep(300);
        Shell($"adb -s {serial} shell input keyevent 20", "ADB");
        Thread.Sleep(300);
        Shell($"adb -s {serial} shell input keyevent 20", "ADB");
        Thread.Sleep(300);
        Shell($"adb -s {serial} shell input keyevent 20", "ADB");
        Thread.Sleep(300);
        Shell($"adb -s {serial} shell input keyevent 62", "ADB");
        Thread.Sleep(300);
        // Force-stopping and relaunching makes the app start again after this setup.
        Shell($"adb -s {serial} shell am force-stop com.funkyfresh.samba", "ADB");
        Thread.Sleep(1500);

        ShellOut($"adb -s {serial} shell monkey -p com.funkyfresh.samba -c android.intent.category.LAUNCHER 1");

        Thread.Sleep(4000);
        Shell($"adb -s {serial} shell input tap 970 200", "ADB");

        Thread.Sleep(2500);
        Shell($"adb -s {serial} shell input tap 950 800", "ADB");
        Thread.Sleep(2500);
        // Key code 3 is HOME, which returns to the launcher.
        Shell($"adb -s {serial} shell input keyevent 3", "ADB");
        Thread.Sleep(2500);
        Shell($"adb -s {serial} shell keyevent 3", "ADB");

        // Rewrites the share configuration only after the app has been set up, because it writes
        // into the app's files directory.
        UpdateSambaMounts(serial);
    }
    /// <summary>
    /// Same wake, optional reinstall and launch sequence as UpdateSamba, followed by
    /// fixed-coordinate taps and a relaunch, ending on the home screen.
    /// </summary>
    public static void UpdateSuperSU(string serial, string filename, bool bypassInstall = false)
    {
        ShellOut($"adb -s {serial} shell input keyevent KEYCODE_WAKEUP");
        ShellOut($"adb -s {serial} shell settings put global policy_control immersive.full=");

        if (!bypassInstall)
        {
            ShellOut($"adb -s {serial} shell pm uninstall eu.chainfire.supersu");
            ShellOut($"adb -s {serial} install \"{filename}\"");
        }

        ShellOut($"adb -s {serial} shell monkey -p eu.chainfire.supersu -c android.intent.category.LAUNCHER 1");

        Thread.Sleep(1500);

        Shell($"adb -s {serial} shell input tap 535 1670", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell input tap 1245 595", "ADB");
        Thread.Sleep(750);
        Shell($"adb -s {serial} shell am force-stop eu.chainfire.supersu", "ADB");
        Thread.Sleep(750);

        ShellOut($"adb -s {serial} shell monkey -p eu.chainfire.supersu -c android.intent.category.LAUNCHER 1");

        Thread.Sleep(1500);

        Shell($"adb -s {serial} shell input tap 1245 595", "ADB");
        Thread.Sleep(500);
        Shell($"adb -s {serial} shell input tap 530 610", "ADB");
        Thread.Sleep(500);
        Shell($"adb -s {serial} shell input tap 589 81", "ADB");
        Thread.Sleep(500);
        Shell($"adb -s {serial} shell input tap 94 813", "ADB");
        Thread.Sleep(500);
        Shell($"adb -s {serial} shell input tap 515 522", "ADB");
        Thread.Sleep(500);
        Shell($"adb -s {serial} shell input tap 1080 997", "ADB");
        Thread.Sleep(500);
        Shell($"adb -s {serial} shell input tap 250 650", "ADB");
        Thread.Sleep(500);
        Shell($"adb -s {serial} shell input keyevent 3", "ADB");
    }

    /// <summary>
    /// line_to_edit is 1-based and replaces the whole line; a file with fewer lines throws
    /// IndexOutOfRangeException.
    /// </summary>
    private static void ChangeLine(string newText, string fileName, int line_to_edit)
    {
        string[] arrLine = File.ReadAllLines(fileName);
        arrLine[line_to_edit - 1] = newText;
        File.WriteAllLines(fileName, arrLine);
    }

    /// <summary>
    /// Throws for paths that do not end in .zip or .apk. The manifest is extracted to a new
    /// GUID-named file next to the archive, because ExtractToFile will not overwrite an existing
    /// file.
    /// </summary>
    private static bool CheckApkName(Uri location, string target)
    {
        Uri? bestGuess = null;
        Guid tmp = Guid.NewGuid();
        if (!location.ToString().EndsWith(".zip") && !location.ToString().EndsWith(".apk"))
        {
            throw new Exception("NOT A VALID RSU File");
        }

        try
        {
            using (ZipArchive archive = ZipFile.OpenRead(location.LocalPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.FullName.Equals("AndroidManifest.xml", StringComparison.OrdinalIgnoreCase))
                    {
                        bestGuess = new Uri(Path.Combine(Directory.GetParent(location.LocalPath).ToString(), tmp.ToString()));
                        entry.ExtractToFile(bestGuess.LocalPath);
                        break;
                    }
                }

                if (bestGuess == null)
                {
                    return false;
                }
            }
        }
        catch (InvalidDataException)
        {
            return false;
        }

        // The extracted manifest is read as UTF-16, so target is matched against text stored in
        // that encoding inside the entry.
        if (FileToString(bestGuess, Encoding.Unicode).Contains(target))
        {
            return true;
        }

        return false;
    }

    private static bool CheckPort(string serial, string IPAddress, int port)
    {
        // Counts any netstat line that contains the port digits. The IPAddress parameter is not
        // used.
        if (ShellOut($"adb -s {serial} shell \"netstat -anp | grep {port}\"").Count > 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The first word of command chooses the program. For "adb -s X reboot", FileName becomes
    /// ADB\adb.exe if that file exists (otherwise adb from PATH) and Arguments becomes "-s X
    /// reboot". Anything else runs through CMD.exe /C.
    /// </summary>
    private static void ConfigureProcessInfo(ref ProcessStartInfo info, string command)
    {
        info.WorkingDirectory = Directory.GetCurrentDirectory().ToString() + "\\ADB";

        int split = command.IndexOf(' ');
        string tool = split < 0 ? command : command.Substring(0, split);

        if (tool == "adb" || tool == "fastboot")
        {
            string localTool = Path.Combine(info.WorkingDirectory, tool + ".exe");
            info.FileName = File.Exists(localTool) ? localTool : tool;
            // Arguments go to adb directly, not through a local shell, so quoted text such as the
            // "ifconfig ... | grep" pipelines reaches the device shell intact.
            info.Arguments = split < 0 ? string.Empty : command.Substring(split + 1);
        }
        else
        {
            info.FileName = "CMD.exe";
            info.Arguments = "/C " + command;
        }

        // Redirection requires UseShellExecute false; output is captured and no console window is
        // shown.
        info.UseShellExecute = false;
        info.RedirectStandardInput = true;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        info.WindowStyle = ProcessWindowStyle.Hidden;
    }

    /// <summary>
    ///     Converts the file to Unix EOL (using LF) and overwrites the file.
    /// </summary>
    /// <param name="fileName">
    ///     The name of the file to convert to Unix.
    /// </param>
    private static void ConvertToUnixEOL(string fileName)
    {
        // Reads the whole file first because the same file is then rewritten in place.
        byte[] buffer = File.ReadAllBytes(fileName);

        using (FileStream fs = File.OpenWrite(fileName))
        {
            BinaryWriter writer = new(fs);

            int searchStart = 0;
            int searchFrom = 0;
            int foundPos = 0;

            do
            {
                foundPos = Array.IndexOf(buffer, (byte)'\r', searchFrom);

                // Only a CR directly followed by LF is removed; the segment before it is written
                // and the next segment starts at the LF. A lone CR is kept.
                if (foundPos >= 0 && foundPos + 1 < buffer.Length && buffer[foundPos + 1] == '\n')
                {
                    writer.Write(buffer, searchStart, foundPos - searchStart);
                    searchStart = foundPos + 1;
                }

                if (foundPos >= 0)
                {
                    searchFrom = foundPos + 1;
                }
            } while (foundPos >= 0);

            writer.Write(buffer, searchStart, buffer.Length - searchStart);
            // OpenWrite does not truncate, and the output is shorter than the input, so the
            // leftover tail must be cut off.
            fs.SetLength(fs.Position);
        }
    }

    private static string FileToString(Uri filename, Encoding encoding)
    {
        StreamReader sr = new(new FileStream(filename.LocalPath, FileMode.Open, FileAccess.Read), encoding);
        string fileContents = sr.ReadToEnd();
        sr.Close();
        return fileContents;
    }

    /// <summary>
    /// Passing "ADB" as workingDirectory keeps the default ADB folder. A timeout only limits how
    /// long the caller waits; the process is not stopped when it expires.
    /// </summary>
    private static void Shell(string command, string workingDirectory = "ADB", int? timeout = null)
    {
        Process proc = new();
        ProcessStartInfo info = new();

        ConfigureProcessInfo(ref info, command);

        if (workingDirectory != "ADB")
        {
            info.WorkingDirectory = workingDirectory;
        }

        proc = Process.Start(info);

        if (timeout != null)
        {
            proc.WaitForExit((int)timeout);
        }
        else
        {
            proc.WaitForExit();
        }
    }

    /// <summary>
    /// Overload chosen when an int is passed as the second argument, such as Shell(cmd, 5000).
    /// </summary>
    private static void Shell(string command, int timeout, string workingDirectory = "ADB")
    {
        Process proc = new();
        ProcessStartInfo info = new();

        ConfigureProcessInfo(ref info, command);

        if (workingDirectory != "ADB")
        {
            info.WorkingDirectory = workingDirectory;
        }

        proc = Process.Start(info);

        proc.WaitForExit(timeout);
    }

    /// <summary>
    /// Returns the command's standard output one line per entry, possibly empty. Reading until end
    /// of stream before waiting keeps a full output pipe from blocking the child, so the timeout
    /// applies only after the output has closed.
    /// </summary>
    private static List<string> ShellOut(string command, int? timeout = null)
    {
        List<string> outputList = new();

        Process proc = new();
        ProcessStartInfo info = new();

        ConfigureProcessInfo(ref info, command);

        proc = Process.Start(info);

        while (!proc.StandardOutput.EndOfStream)
        {
            outputList.Add(proc.StandardOutput.ReadLine());
        }

        if (timeout != null)
        {
            proc.WaitForExit((int)timeout);
            return outputList;
        }
        else
        {
            proc.WaitForExit();
            return outputList;
        }
    }

    /// <summary>
    /// Stops the share service, builds smb.conf from smbTemplate.conf using the device hostname and
    /// the first volume under /mnt/expand, pushes it, and starts the service again as root.
    /// </summary>
    private static void UpdateSambaMounts(string serial)
    {
        Shell($"adb -s {serial} shell su -c ./data/data/com.funkyfresh.samba/files/samba-rc stop", "ADB");

        string conf = Directory.GetCurrentDirectory() + "\\ADB\\smbTemplate.conf";

        string soldeNiaName = ShellOut($"adb -s {serial} shell getprop net.hostname")[0];
        // Uses only the first entry of the listing; an empty listing throws.
        string expandName = ShellOut($"adb -s {serial} shell ls /mnt/expand")[0];

        string stillsPath = "mnt/expand/" + expandName + "/Stills";
        string videosPath = "mnt/expand/" + expandName + "/Videos";

        // These Stills and Videos folders are created on the desktop under the ADB folder, not on
        // the device.
        Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "ADB", stillsPath));
        Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "ADB", videosPath));


        string[] arrLine = File.ReadAllLines(conf);
        for (int i = 0; i < arrLine.Length; i++)
        {
            // CHANGENAME becomes the hostname and CHANGEME becomes the volume name on every
            // template line.
            arrLine[i] = arrLine[i].Replace("CHANGENAME", soldeNiaName);
            arrLine[i] = arrLine[i].Replace("CHANGEME", expandName);
        }
        File.WriteAllLines(Directory.GetCurrentDirectory() + "\\ADB\\smb.conf", arrLine);

        ShellOut($"adb -s {serial} push smb.conf /data/data/com.funkyfresh.samba/files");
        Shell($"adb -s {serial} shell su  -c ./data/data/com.funkyfresh.samba/files/samba-rc start", "ADB");
    }
}
