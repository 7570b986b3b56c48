using System.IO;
using System.Threading.Tasks;

namespace SymeBex.Interfaces
{
    /// <summary>
    /// Writes a line of text to the logger's own log, or to the file given.
    /// </summary>
    public interface ILogger
    {
        Task LogAsync(string data);

        Task LogAsync(string data, FileInfo file);
    }
}
