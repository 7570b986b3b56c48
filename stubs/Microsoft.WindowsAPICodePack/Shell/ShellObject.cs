// Stand-in for the Windows API code pack's shell object: a file named by its path. The shell's media properties
// are not in the file system, so they read as null.
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using System;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellObject : IDisposable
    {
        private ShellObject(string parsingName)
        {
            Properties = new ShellProperties();
        }

        public static ShellObject FromParsingName(string parsingName) => new ShellObject(parsingName);

        public ShellProperties Properties { get; }

        public void Dispose()
        {
        }
    }
}
