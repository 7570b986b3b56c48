/*
 * Maps wall-clock times to playlist items and to positions inside recorded files. GetStartTime
 * finds a file's start time in three steps: it first parses the whole name as "yyyy-MM-dd -
 * HHmmss", then tries a "yyyyMMdd - HHmmss" fragment, and finally falls back to shell media
 * metadata, taking the encoded date minus the duration. GetStartStop adds an item's duration to
 * that start and returns hour-minute-second timecodes. GetPlayerWithTimeCode scans the playlist
 * with those timecodes, while TimecodeToPosition and GetCurrentTimecode convert between absolute
 * times and offsets within a file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using MPLATFORMLib;

namespace SymeBex.FenreRia.Extensions
{
    public static class MPlayer
    {
        public static DateTime GetCurrentTimecode(this MItem player)
        {
            if (player == null)
            {
                throw new ArgumentNullException(nameof(player));
            }

            player.FileNameGet(out var fileName);

            var startTime = GetStartTime(new FileInfo(fileName));

            player.FilePosGet(out var position);

            // The current time is the start time plus the play position in seconds. A start of
            // 10:00:00 with position 90 gives 10:01:30.
            return startTime + TimeSpan.FromSeconds(position);
        }

        public static (MItem, int) GetPlayerWithTimeCode(this MPlaylistClass playlist, DateTime entryTimecode)
        {
            if (playlist == null)
            {
                throw new ArgumentNullException(nameof(playlist));
            }

            var index = -1;
            playlist.PlaylistGetCount(out var cnt, out var _);

            // Only hours, minutes and seconds are kept, so the date and any fraction of a second
            // are ignored when matching.
            var timeEntryTimecode = new M_TIMECODE()
            {
                nHours = entryTimecode.Hour,
                nMinutes = entryTimecode.Minute,
                nSeconds = entryTimecode.Second
            };
            timeEntryTimecode.eTCFlags |= eMTimecodeFlags.eMTCF_HasTimecode;

            var inputTimecode = new TimeSpan(timeEntryTimecode.nHours, timeEntryTimecode.nMinutes, timeEntryTimecode.nSeconds);
            MItem player = null;

            for (int i = 0; i < cnt; i++)
            {
                playlist.PlaylistGetByIndex(i, out var _, out var _, out var item);
                var (start, stop) = item.GetStartStop();
                var startTimeCode = new TimeSpan(start.nHours, start.nMinutes, start.nSeconds);
                var endTimeCode = new TimeSpan(stop.nHours, stop.nMinutes, stop.nSeconds);

                // An item matches when the time of day falls within its start and stop, inclusive,
                // and the first such item wins.
                if (startTimeCode <= inputTimecode && endTimeCode >= inputTimecode)
                {
                    player = item;
                    index = i;
                    break;
                }
            }

            // Returns (null, -1) when no item covers the time.
            return (player, index);
        }

        public static (M_TIMECODE StartTimecode, M_TIMECODE EndTimecode) GetStartStop(this MItem player)
        {
            if (player == null)
            {
                throw new ArgumentNullException(nameof(player));
            }

            player.FileNameGet(out var fileName);
            player.FileInOutGet(out var _, out var _, out var duration);

            var startTime = GetStartTime(new FileInfo(fileName));
            // The duration is treated as seconds, so a start of 09:00:00 with 3600 gives a stop of
            // 10:00:00.
            var endTime = startTime + TimeSpan.FromSeconds(duration);

            var start = new M_TIMECODE()
            {
                eTCFlags = eMTimecodeFlags.eMTCF_HasTimecode,
                nHours = startTime.Hour,
                nMinutes = startTime.Minute,
                nSeconds = startTime.Second
            };

            var stop = new M_TIMECODE()
            {
                eTCFlags = eMTimecodeFlags.eMTCF_HasTimecode,
                nHours = endTime.Hour,
                nMinutes = endTime.Minute,
                nSeconds = endTime.Second
            };

            return (StartTimecode: start
                , EndTimecode: stop);
        }

        public static TimeSpan TimecodeToPosition(this MItem player, DateTime timecode)
        {
            if (player == null)
            {
                throw new ArgumentNullException(nameof(player));
            }

            player.FileNameGet(out var fileName);

            var startTimecode = GetStartTime(new FileInfo(fileName));

            // This is a full DateTime difference, so the date counts here, unlike in
            // GetPlayerWithTimeCode. A time before the file's start gives a negative span.
            return timecode - startTimecode;
        }

        private static DateTime GetStartTime(FileInfo file)
        {
            var name = Path.GetFileNameWithoutExtension(file.Name);

            // Only a name that exactly fits this pattern parses. The null provider means the
            // current culture is used.
            if (DateTime.TryParseExact(name, "yyyy-MM-dd - HHmmss", null, System.Globalization.DateTimeStyles.None, out var startTimeExact))
            {
                return startTimeExact;
            }
            else
            {
                // Otherwise the first run of digits, " - ", digits is taken from the name and must
                // parse in the compact format. A fragment that doesn't fit falls through to the
                // metadata estimate.
                var timeMatch = Regex.Match(name, @"(\d+ - \d+)");

                if (timeMatch.Success && DateTime.TryParseExact(timeMatch.Groups[1].Value, "yyyyMMdd - HHmmss", null, System.Globalization.DateTimeStyles.None, out startTimeExact))
                {
                    return startTimeExact;
                }
                else
                {
                    // we're slilghtly more clever than this as we take the created date (which ideally
                    // should also be the end recording time), the media score if there is any and make
                    // a rough estimate on the start time.

                    try
                    {
                        using (var shellFile = ShellObject.FromParsingName(file.FullName))
                        {
                            var endTime = (DateTime?)shellFile.Properties.System.Media.DateEncoded.ValueAsObject;
                            // The media duration is read in 100-nanosecond units and used directly
                            // as ticks. A missing property makes this step or the subtraction
                            // throw, and the rethrow passes the exception to the caller.
                            var mediaDuration = TimeSpan.FromTicks((long)(ulong)shellFile.Properties.System.Media.Duration.ValueAsObject);

                            return endTime.Value - mediaDuration;
                        }
                    }
                    catch { throw; }
                }
            }
        }
    }
}
