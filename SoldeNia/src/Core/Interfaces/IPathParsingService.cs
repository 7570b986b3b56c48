using System;

namespace SoldeNia.Core.Interfaces
{
    /// <summary>
    /// Turns a path template into a path by filling in its ${...} tokens: the time tokens (${yyyy},
    /// ${MM}, ${dd}, ${HH}, ${mm}, ${ss}, ${fff}), the channel tokens (${channel},
    /// ${channelname}) and ${type}.
    /// </summary>
    public interface IPathParsingService
    {
        /// <summary>
        /// Fills in every token, the time ones from overrideDate, or from now when it is default;
        /// with createDirectory the directory of the path is made.
        /// </summary>
        string Parse(string template, bool createDirectory = false, DateTime overrideDate = default);

        /// <summary>
        /// Fills in the time tokens only, from the time given.
        /// </summary>
        string ParseTime(string template, DateTime time);
    }
}
