/*
 * Turns text commands received on two UDP connections into actions on a main recorder, an anomaly
 * recorder and a still grabber, and sends a one-line text reply back on the connection that
 * delivered the command. Parse cleans the input, picks the reply dialect (a SOLDENIA header with
 * "=>" or a CINSP header with "=") from the first word, and splits off the command and up to two
 * arguments. It then dispatches to the matching case. Get answers path and prefix queries.
 * RecordAnomaly and StopAnomaly drive the anomaly recorder and record the outcome in
 * AnomalyStatus.
 */
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using SymeBex.Enums;
using System.Linq;
using SymeBex.Helpers;
using System.Net;
using System.Text.RegularExpressions;
using SymeBex.Communicators;
using DravaFen.Features.Stills;
using DravaFen.Features.Recording;

namespace SymeBex.DVR.Models
{
    public class CoabisInterpretation
    {
        private readonly SoldeNiaRecorder recordingClass;
        private readonly SoldeNiaRecorder anomRecording;
        private readonly PictureTakingVM framegrabClass;
        /// <summary>
        /// First words that switch replies to the SOLDENIA dialect. The match runs before
        /// lowercasing, so "START_RECORDING" gets a CINSP header even though it still runs as
        /// start_recording.
        /// </summary>
        private readonly List<string> soldeNiaCommands = new()
        {
            "update_status","start_recording","stop_recording","take_still","save","load","save"
        };

        public CoabisInterpretation(SoldeNiaRecorder recordingClass, SoldeNiaRecorder anomRecording, PictureTakingVM framegrabClass, SubCUDP udp1, SubCUDP udp2)
        {
            this.recordingClass = recordingClass;
            this.anomRecording = anomRecording;
            this.framegrabClass = framegrabClass;

            // ConnectAsync is started but not awaited, so the constructor can return before either
            // connection is up.
            if (!udp1.IsConnected)
                udp1.ConnectAsync();

            if(!udp2.IsConnected)
                udp2.ConnectAsync();

            // Each connection replies to its own sender: whatever Parse returns is sent back on
            // the same connection.
            udp1.DataReceived += async (s,e) =>
            {
                var result = await Parse(e);
                await udp1.SendAsync(result);
            };

            udp2.DataReceived += async (s, e) =>
            {
                var result = await Parse(e);
                await udp2.SendAsync(result);
            };
        }

        /// <summary>
        /// Set to "Recording" or "Error" by RecordAnomaly and to "Stopped" by StopAnomaly; null
        /// until one of them runs.
        /// </summary>
        public string AnomalyStatus { get; private set; }

        /// <summary>
        /// Words matched by Parse and its sub-switches. Several are aliases handled by the same
        /// case, such as record and start_recording, or a and anom.
        /// </summary>
        const string open = "open";
        const string record = "record";
        const string stop = "stop";
        const string status = "status";
        const string a = "a";
        const string anom = "anom";
        const string start_recording = "start_recording";
        const string stop_recording = "stop_recording";
        const string clipstart = "clipstart";
        const string clipstop = "clipstop";
        const string clipstatus = "clipstatus";
        const string update_status = "update_status";
        const string take_still = "take_still";
        const string still = "still";
        const string save = "save";
        const string set = "set";
        const string recording_path = "recording_path";
        const string recording_prefix = "recording_prefix";
        const string store_path = "store_path";
        const string store_prefix = "store_prefix";
        const string load = "load";
        const string get = "get";
        const string close = "close";

        /// <summary>
        /// Handles load and get. The store_* keys are aliases of the recording_* keys, and replies
        /// always name the recording_* key. For example, a SOLDENIA path query returns "SOLDENIA:
        /// recording_path=&gt;" followed by the directory's full name.
        /// </summary>
        public string Get(string args0, bool isSoldeNia)
        {
            switch (args0)
            {
                case recording_path:
                case store_path:
                    if (recordingClass.Directory is not null)
                    {
                        return GetReturnHeader(isSoldeNia) + ": "+recording_path+GetEqualsChar(isSoldeNia) + recordingClass.Directory.FullName;
                    }

                    return GetReturnHeader(isSoldeNia) + ": recording_path is not set";

                case recording_prefix:
                case store_prefix:
                    return GetReturnHeader(isSoldeNia) + ": "+recording_prefix + GetEqualsChar(isSoldeNia) + recordingClass.FilenameTemplate;

                default:
                    // Any unknown key gets this reply, whether the command was load or get.
                    return GetReturnHeader(isSoldeNia) + ": Invalid load command";
            }
        }

        /// <summary>
        /// Returns fixed text whatever the anomaly recorder's state is.
        /// </summary>
        private static string GetAnomalyStatus(bool isSoldeNia)
        {
            return GetReturnHeader(isSoldeNia) + ": Recording Anomaly ";
        }

        private static decimal GetDriveSpacePercentage(string drive)
        {
            // Matching is exact against DriveInfo.Name, so the caller must pass a root in the same
            // form. Path.GetPathRoot of a folder path on drive C gives "C:\", the same as that
            // drive's Name.
            var driveToCheck = DriveInfo.GetDrives().FirstOrDefault(d => d.Name == drive);

            var isDriveValid = driveToCheck is not null && Drives.IsValidDrive(driveToCheck);
            if (isDriveValid)
            {
                return GetDriveSpacePercentage(new DriveInfo(drive));
            }

            // An unknown or rejected drive reports 0 percent.
            return 0;
        }

        private static decimal GetDriveSpacePercentage(DriveInfo drive)
        {
            // Free space as a whole percentage of total size: 250 GB free of 1000 GB gives 25.
            return Math.Round(((decimal)drive.TotalFreeSpace / drive.TotalSize) * 100, 0);
        }

        private static string GetReturnHeader(bool isSoldeNia)
        {
            return !isSoldeNia ? "CINSP" : "SOLDENIA";
        }

        private string GetEqualsChar(bool isSoldeNia)
        {
            return isSoldeNia ? "=>" : "=";
        }
                
        private async Task<string> Parse(string input)
        {
            // Embedded NUL characters are removed anywhere in the string, and only trailing
            // whitespace is trimmed.
            input = input.Replace("\0", string.Empty).TrimEnd();

            // The dialect is decided before any validation, so even error replies carry the header
            // that matches the caller's first word. Empty input falls to CINSP.
            var isSoldeNia = soldeNiaCommands.Contains(input.Contains(" ") ? input[..(input.IndexOf(' '))].Trim() : input);

            if (string.IsNullOrEmpty(input))
            {
                return GetReturnHeader(isSoldeNia) + ": Command contained invalid characters";
            }

            if (Strings.ContainsBadChars(input))
            {
                return GetReturnHeader(isSoldeNia) + ": Command contained invalid characters";
            }

            // The command is the first word and args0 is the second word. args1 is everything
            // after the second word, so "save recording_path D:\My Rec" gives args0
            // "recording_path" and args1 "D:\My Rec".
            var indexOfSpace = input.IndexOf(' ');

            string command;

            var args0 = string.Empty;
            var args1 = string.Empty;

            if (indexOfSpace >= 0)
            {
                command = input.Substring(0, indexOfSpace);
                args0 = input[indexOfSpace..];
                args0 = args0.TrimStart(' ');

                indexOfSpace = args0.IndexOf(' ');

                // For still and take_still, args0 keeps the whole remainder, so a picture path
                // containing spaces stays intact.
                if (command != still && command != take_still)
                    if (indexOfSpace >= 0)
                    {
                        var arg = args0;
                        args0 = args0.Substring(0, indexOfSpace);

                        args1 = arg.Substring(indexOfSpace).TrimStart(' ');
                    }
            }
            else
            {
                command = input;
            }

            // Only the command is lowercased; args0 is compared case-sensitively in the
            // sub-switches below.
            command = command.ToLower();

            // A bare address is treated as a status request. An address is never in
            // soldeNiaCommands, so isSoldeNia is false here and the CINSP status reply is
            // produced. IPAddress.TryParse also accepts short numeric forms such as a lone
            // integer.
            if (IPAddress.TryParse(input, out _))
            {
                command = isSoldeNia ? update_status : status;
            }

            switch (command)
            {
                case "?":
                    return update_status + "\n" +
                    start_recording + "\n" +
                    stop_recording + "\n" +
                    take_still + "\n" +
                    take_still + " \"path\"" + "\n" + "\n" +
                    save + "\n" +
                    recording_path + " \"path\"" + "\n" +
                    recording_prefix + " \"prefix\"" + "\n" + "\n" +
                    load + "\n" +
                    recording_path + "\n" +
                    recording_prefix + "\n" + "\n" +
                    anom + "\n" +
                    update_status + "\n" +
                    start_recording + " \"path\"" + "\n" +
                    stop_recording;

                case status:
                case update_status:
                    // The state is "2" while recording and "1" otherwise. The store value is 1
                    // when no directory is set, and 0 when the directory's drive isn't found or
                    // valid.
                    var state = recordingClass.RecordingState == RecordingStates.Recording ? "2" : "1";
                    decimal storePercent = 1;
                    if (recordingClass.Directory != null)
                    {
                        var drive = Path.GetPathRoot(recordingClass.Directory.FullName);
                        storePercent = GetDriveSpacePercentage(drive);
                    }

                    // The CINSP form builds the same text with "=", for example "CINSP: STATUS
                    // state=1 store=25" against "SOLDENIA: STATUS state=>1 store=>25".
                    return isSoldeNia ? $"{GetReturnHeader(isSoldeNia)}: STATUS state=>{state} store=>{storePercent}" : (GetReturnHeader(isSoldeNia) + ":" + (GetReturnHeader(isSoldeNia) == "CINSP" ? " STATUS" : string.Empty) + " state" + GetEqualsChar(isSoldeNia) + state + " store" + GetEqualsChar(isSoldeNia) + storePercent.ToString());

                case record:
                case start_recording:
                    // Recording requires a directory and is refused while already recording. The
                    // reply after StartAsync reflects the state the recorder ends up in, not just
                    // that the call returned.
                    if (recordingClass.Directory != null)
                    {
                        if (recordingClass.RecordingState == RecordingStates.Recording)
                        {
                            return GetReturnHeader(isSoldeNia) + ": Recording FAIL. Already recording";
                        }

                        await recordingClass.StartAsync();
                        return GetReturnHeader(isSoldeNia) + (recordingClass.RecordingState == RecordingStates.Recording ? ": Recording OK" : ": Recording Fail");
                    }

                    return GetReturnHeader(isSoldeNia) + ": Recording FAIL. Please set valid directory";

                case stop:
                case stop_recording:
                    // Replies OK after StopAsync whatever the previous state was.
                    await recordingClass.StopAsync();
                    return GetReturnHeader(isSoldeNia) + ": Stop Recording OK";

                case take_still:
                case still:
                    var header = GetReturnHeader(isSoldeNia);

                    FileInfo filepath = null;
                    // A path given as args0 is passed to TakePictureAsync as is, quotes included.
                    // Without a path the grabber's default is used, and any exception from either
                    // call turns the reply into FAIL.
                    if (!string.IsNullOrWhiteSpace(args0))
                    {
                        filepath = new FileInfo(args0);

                    }

                    bool success;
                    if (filepath == null)
                    {
                        try
                        {
                            await framegrabClass.TakePictureAsync();
                            success = true;
                        }
                        catch
                        {
                            success = false;
                        }
                    }
                    else
                    {
                        try
                        {
                            await framegrabClass.TakePictureAsync(args0);
                            success = true;
                        }
                        catch
                        {
                            success = false;
                        }
                    }

                    var stillStatus = success ? ": Take Still OK" : ": Take Still FAIL";
                    return header + stillStatus;

                case set:
                case save:
                    // A missing value breaks out of the switch to the "not recognized" reply at
                    // the end.
                    if (args1 == string.Empty)
                    {
                        break;
                    }

                    switch (args0)
                    {
                        case recording_path:
                        case store_path:
                            // Success is judged by whether Directory is non-null after
                            // SetDirectory. If it is null, the break leads to the "save ... FAIL"
                            // reply below.
                            recordingClass.SetDirectory(new DirectoryInfo(args1));

                            if (recordingClass.Directory != null)
                            {
                                return GetReturnHeader(isSoldeNia) + ": " + args0 + GetEqualsChar(isSoldeNia) + recordingClass.Directory.FullName + " OK";
                            }

                            break;

                        case recording_prefix:
                        case store_prefix:
                            // The prefix is applied to both recorders, so anomaly clips share the
                            // main recording's naming.
                            recordingClass.SetPrefix(args1);
                            anomRecording.SetPrefix(args1);

                            return GetReturnHeader(isSoldeNia) + ": "+save+" "+recording_prefix + GetEqualsChar(isSoldeNia) + recordingClass.FilenameTemplate;

                        default:
                            return GetReturnHeader(isSoldeNia) + ": " + args0 + "=" + args1 + " is invalid";
                    }

                    return GetReturnHeader(isSoldeNia) + ": "+save+" " + args0 + "FAIL";

                case load:
                case get:
                    return Get(args0, isSoldeNia);

                case clipstart:
                    // The clip path is only the second word here, since only still commands keep
                    // spaces in args0.
                    return await RecordAnomaly(args0, isSoldeNia);

                case clipstop:
                    return await StopAnomaly(isSoldeNia);

                case clipstatus:
                    return GetAnomalyStatus(isSoldeNia);

                case anom:
                case a:
                    switch (args0)
                    {
                        case "tfileraw":
                            // For "anom tfileraw open extn=mp4 D:\clip.mp4", subparams is ["open",
                            // "extn=mp4", "D:\clip.mp4"]. The second part must contain "extn=",
                            // and the last part becomes the clip path. With a single part such as
                            // "open", args1 stays that word and is used as the path.
                            var subparams = args1.Split(' ');
                            if (subparams.Count() == 0)
                            {
                                return GetReturnHeader(isSoldeNia) + ": Invalid command";
                            }
                            if (subparams.Length > 1)
                            {
                                var match = Regex.Match(subparams[1], "extn=(.*)");
                                if (!match.Success)
                                {
                                    return GetReturnHeader(isSoldeNia) + ": Invalid command";
                                }

                                args1 = subparams[^1];
                            }

                            switch (subparams[0])
                            {
                                case open:
                                    return await RecordAnomaly(args1, isSoldeNia);

                                case close:
                                    return await StopAnomaly(isSoldeNia);

                                // Any sub-command other than open or close answers with the
                                // anomaly status text.
                                default:
                                    return GetAnomalyStatus(isSoldeNia);
                            }

                        case record:
                        case start_recording:
                            return await RecordAnomaly(args1, isSoldeNia);

                        case stop:
                        case stop_recording:
                            return await StopAnomaly(isSoldeNia);

                        case status:
                        case update_status:
                            return GetAnomalyStatus(isSoldeNia);
                    }

                    // An unknown anom sub-command leaves the outer switch and gets the "not
                    // recognized" reply, which echoes the whole cleaned input.
                    break;
            }

            return GetReturnHeader(isSoldeNia) + ": Command" + GetEqualsChar(isSoldeNia) + " " + input + " not necognized";
        }

        [Obsolete]
        private async Task<string> RecordAnomaly(string args1, bool isSoldeNia)
        {
            // Strips escaped and plain double quotes. A value with no folder part (or an empty
            // one) gives an empty or null directory, so the DirectoryInfo constructor throws, and
            // the swallowed exception leaves the previous directory in place.
            args1 = args1.Replace("\\\"", string.Empty).Replace("\"", string.Empty);
            try
            {
                anomRecording.SetFilename(args1);

                var directory = Path.GetDirectoryName(args1);
                anomRecording.SetDirectory(new DirectoryInfo(directory));
            }
            catch (Exception) 
            {
                
            }
            
            // Recording is attempted even if setting the filename or directory failed. The reply
            // and AnomalyStatus come from the state after StartAsync.
            await anomRecording.StartAsync();

            if (anomRecording.RecordingState == RecordingStates.Recording)
            {
                AnomalyStatus = "Recording";
                return GetReturnHeader(isSoldeNia) + ": Recording Anomaly OK";
            }
            else
            {
                AnomalyStatus = "Error";
                return GetReturnHeader(isSoldeNia) + ": Recording Anomaly FAIL";
            }
        }

        private async Task<string> StopAnomaly(bool isSoldeNia)
        {
            // Always reports OK and sets "Stopped" once StopAsync returns.
            await anomRecording.StopAsync();
            AnomalyStatus = "Stopped";
            return GetReturnHeader(isSoldeNia) + ": Stop Recording Anomaly OK";
        }

    }
}
