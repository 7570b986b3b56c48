using System;

namespace SymeBex.Interfaces
{
    /// <summary>
    /// Something that writes files and tells which one it wrote last.
    /// </summary>
    public interface IFileWriter
    {
        /// <summary>
        /// The full path of the file written last; empty or null before the first one.
        /// </summary>
        string LastWrittenFile { get; }

        /// <summary>
        /// Raised with the new LastWrittenFile.
        /// </summary>
        event EventHandler<string> LastWrittenFileChanged;
    }
}
