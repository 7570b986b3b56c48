// Stand-in for the Windows API code pack's property system: the media properties that callers read. None of them
// can be read from the file system, so each value is null.
using System;

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    public class ShellProperties
    {
        public ShellSystemProperties System { get; } = new ShellSystemProperties();
    }

    public class ShellSystemProperties
    {
        public ShellMediaProperties Media { get; } = new ShellMediaProperties();
    }

    public class ShellMediaProperties
    {
        public ShellProperty<DateTime?> DateEncoded { get; } = new ShellProperty<DateTime?>();

        /// <summary>
        /// Duration in 100 ns units.
        /// </summary>
        public ShellProperty<ulong?> Duration { get; } = new ShellProperty<ulong?>();
    }

    public class ShellProperty<T>
    {
        public object ValueAsObject => null;
    }
}
