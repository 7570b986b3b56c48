/*
 * A preview input that plays a file: set its name, start, or stop after a delay.
 */
using MPLATFORMLib;

namespace SymeBex.FenreRia.Interfaces
{
    public interface IFileClass : IPreviewInput
    {

        void FileNameSet(string address, string parameters);

        void FilePlayStart();

        void FilePlayStop(double delay);
    }
}
