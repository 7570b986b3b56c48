using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SymeBex.Helpers
{
    public static class Strings
    {
        /// <summary>
        /// A screen's device name as the renderer names that monitor: the number at the end is kept,
        /// so "\\.\DISPLAY2" gives "Monitor 2".
        /// </summary>
        public static string DisplayToMonitor(this string displayName)
        {
            return "Monitor " + Regex.Match(displayName, @"\d+$").Value;
        }

        /// <summary>
        /// Whether the text holds a control character (a line break, tab, NUL, escape ...), which a
        /// one-line command may not.
        /// </summary>
        public static bool ContainsBadChars(string text)
        {
            return text.Any(char.IsControl);
        }

        /// <summary>
        /// Two hex digits for each byte, separated by spaces: "0A 1B FF".
        /// </summary>
        public static string ByteArrayToHexString(byte[] bytes)
        {
            return string.Join(" ", bytes.Select(b => b.ToHexString()));
        }

        /// <summary>
        /// The byte as two upper-case hex digits: 10 gives "0A".
        /// </summary>
        public static string ToHexString(this byte value)
        {
            return value.ToString("X2");
        }

        /// <summary>
        /// Writes backslashes and control characters as escapes, as a C# string literal has them
        /// (a line break becomes \n), so that the text keeps to one line; other characters stay as
        /// they are and no quotes are added.
        /// </summary>
        public static string ToLiteral(this string input)
        {
            if (input is null)
                return null;

            var literal = new StringBuilder(input.Length);
            foreach (var c in input)
            {
                switch (c)
                {
                    case '\\': literal.Append(@"\\"); break;
                    case '\0': literal.Append(@"\0"); break;
                    case '\a': literal.Append(@"\a"); break;
                    case '\b': literal.Append(@"\b"); break;
                    case '\f': literal.Append(@"\f"); break;
                    case '\n': literal.Append(@"\n"); break;
                    case '\r': literal.Append(@"\r"); break;
                    case '\t': literal.Append(@"\t"); break;
                    case '\v': literal.Append(@"\v"); break;
                    default:
                        if (char.IsControl(c))
                            literal.Append($@"\u{(int)c:x4}");
                        else
                            literal.Append(c);
                        break;
                }
            }

            return literal.ToString();
        }
    }
}
