namespace SoldeNia.Standard.Helpers
{
    /// <summary>
    /// The file system whose naming rules a name is checked against. PFileSystem is the program's
    /// own, the Windows file system.
    /// </summary>
    public enum FileSystem
    {
        PFileSystem
    }
}
