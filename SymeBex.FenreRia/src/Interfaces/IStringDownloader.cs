/*
 * Fetches the content at a Uri as one string.
 */
using System;

namespace SymeBex.FenreRia.Interfaces
{
    public interface IStringDownloader
    {
        string DownloadString(Uri address);
    }
}
