using System.IO;

namespace SoldeNia.Core.Desktop.Extensions;

public static class FileInfoExtensions
{
    /// <summary>
    /// True while another process holds the file open, so that it cannot be opened for reading
    /// and writing alone; a missing file is not locked.
    /// </summary>
    public static bool IsLocked(this FileInfo file)
    {
        try
        {
            using FileStream stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (IOException)
        {
            return true;
        }

        return false;
    }
}
