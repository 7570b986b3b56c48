using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using SymeBex.Interfaces;

namespace SymeBex
{
    /// <summary>
    /// Picks data out of incoming text, by the header a line starts with or by a regular
    /// expression, and fills the placeholders of Format from it. By header, {n} is the n-th comma
    /// separated field of the first line that starts with HeaderToMatch ({0} is the header
    /// itself); by expression, {n} or {name} is that group of the first match ({0} is the whole
    /// match). A placeholder with nothing to fill it stays as it is, and an empty Format gives the
    /// matched line or text unchanged.
    /// </summary>
    public class Matcher : ObservableObject, IMatcher
    {
        private static readonly Regex Placeholder = new(@"\{(\w+)\}");

        private string expressionToMatch;
        private string format;
        private string headerToMatch;
        private MatchTypes matchType;

        /// <summary>
        /// Raised with the formatted text of every match.
        /// </summary>
        public event EventHandler<string> MatchUpdated;

        public string ExpressionToMatch { get => expressionToMatch; set => Set(ref expressionToMatch, value); }

        public string Format { get => format; set => Set(ref format, value); }

        /// <summary>
        /// An empty header matches the first line.
        /// </summary>
        public string HeaderToMatch { get => headerToMatch; set => Set(ref headerToMatch, value); }

        /// <summary>
        /// DefinedData data is not matched here: it arrives already split into named values.
        /// </summary>
        public MatchTypes MatchType { get => matchType; set => Set(ref matchType, value); }

        /// <summary>
        /// Returns the formatted match, or an empty string when nothing matches (an expression
        /// that is not a valid regular expression matches nothing).
        /// </summary>
        public string Parse(string data)
        {
            if (string.IsNullOrEmpty(data))
                return string.Empty;

            string matched;
            var values = new Dictionary<string, string>();
            switch (MatchType)
            {
                case MatchTypes.Header:
                    matched = data.Split('\n')
                        .Select(l => l.TrimEnd('\r'))
                        .FirstOrDefault(l => string.IsNullOrEmpty(HeaderToMatch) || l.StartsWith(HeaderToMatch));
                    if (matched is null)
                        return string.Empty;
                    var fields = matched.Split(',');
                    for (var i = 0; i < fields.Length; i++)
                        values[i.ToString()] = fields[i];
                    break;

                case MatchTypes.Expression:
                    if (string.IsNullOrEmpty(ExpressionToMatch))
                        return string.Empty;
                    Match match;
                    try
                    {
                        match = Regex.Match(data, ExpressionToMatch);
                    }
                    catch (ArgumentException)
                    {
                        return string.Empty;
                    }

                    if (!match.Success)
                        return string.Empty;
                    matched = match.Value;
                    foreach (Group group in match.Groups)
                        values[group.Name] = group.Value;
                    break;

                default:
                    return string.Empty;
            }

            var result = string.IsNullOrEmpty(Format)
                ? matched
                : Placeholder.Replace(Format, p => values.TryGetValue(p.Groups[1].Value, out var value) ? value : p.Value);

            MatchUpdated?.Invoke(this, result);
            return result;
        }

        public Task ParseAsync(string data)
        {
            return Task.Run(() => Parse(data));
        }
    }
}
