/*
 * Wraps a FileInfo so that ToString gives the full path that FilesFolders.FileWithSeqNum builds
 * from the parsed base name, the file's directory and its extension. A null file prints as the
 * text null rather than throwing.
 */
using System.IO;

using SoldeNia.Standard.Helpers;

namespace SoldeNia.Core.Desktop
{
    public class ParsedFile
    {
        private readonly FileInfo file;

        public ParsedFile(FileInfo file)
        {
            this.file = file;
        }

        public override string ToString()
        {
            if (file == null)
            {
                return "null";
            }

            return FilesFolders.FileWithSeqNum(
                Path.GetFileNameWithoutExtension(
                    FilesFolders.ParseFilename(
                        file.FullName
                    )
                ),
                Path.GetDirectoryName(file.FullName),
                Path.GetExtension(file.FullName),
                false
            ).FullName;
        }
    }
}
