using System.ComponentModel;

namespace SymeBex.Converters
{
    /// <summary>
    /// Reads a date and time from the text a device reports, and writes it back as text; the
    /// framework's date converter does the parsing.
    /// </summary>
    public class StringToDateTime : DateTimeConverter
    {
    }
}
