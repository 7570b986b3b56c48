using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using SoldeNia.Core.Interfaces;

namespace DravaFen.Services
{
    /// <summary>
    /// Fills in the ${...} tokens of the path templates of one channel: the time tokens ${yyyy},
    /// ${MM}, ${dd}, ${HH}, ${mm}, ${ss} and ${fff} from the time source, ${channel} with the
    /// channel's number, ${channelname} with its current name and ${type} with the kind of file
    /// ("Videos", "Stills", ...). Unknown tokens are left as they are.
    /// </summary>
    public class PathParsingService : IPathParsingService, IPathTimeParsingService
    {
        private static readonly Regex timeToken = new Regex(@"\$\{(yyyy|MM|dd|HH|mm|ss|fff)\}");

        private readonly int channel;
        private readonly Func<string> getChannelName;
        private readonly ITimeSourceService timeSource;
        private readonly string type;

        public PathParsingService(int channel, Func<string> getChannelName, ITimeSourceService timeSource, string type)
        {
            this.channel = channel;
            this.getChannelName = getChannelName;
            this.timeSource = timeSource;
            this.type = type;
        }

        /// <summary>
        /// Fills in the time tokens from the time given and ${type}; the channel tokens are left.
        /// </summary>
        public static string Parse(string template, DateTime time, string type)
        {
            return ReplaceTime(template, time).Replace("${type}", type);
        }

        /// <summary>
        /// Fills in ${channelname} and then ${channel}.
        /// </summary>
        public static string ParseChannel(string template, int channel = 0, string channelName = "")
        {
            return template
                .Replace("${channelname}", channelName)
                .Replace("${channel}", channel.ToString(CultureInfo.InvariantCulture));
        }

        public string Parse(string template, bool createDirectory = false, DateTime overrideDate = default)
        {
            var time = overrideDate == default ? timeSource.Now() : overrideDate;
            var path = ParseChannel(Parse(template, time, type), channel, getChannelName());

            if (createDirectory)
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }

            return path;
        }

        public string ParseTime(string template)
        {
            return ReplaceTime(template, timeSource.Now());
        }

        public string ParseTime(string template, DateTime time)
        {
            return ReplaceTime(template, time);
        }

        /// <summary>
        /// Each time token is the format of its part, e.g. ${HH}${mm} at 09:05 gives "0905".
        /// </summary>
        private static string ReplaceTime(string template, DateTime time)
        {
            return timeToken.Replace(template, m => time.ToString(m.Groups[1].Value, CultureInfo.InvariantCulture));
        }
    }
}
