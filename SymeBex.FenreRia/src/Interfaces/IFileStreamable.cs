/*
 * Streams a given file, reporting start success, with a settable Path and stop.
 */
using System.IO;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Interfaces
{
    public interface IFileStreamable
    {
        string Path { get; set; }
        Task<bool> StartStreamAsync(FileInfo file);

        void StopStream();
    }
}
