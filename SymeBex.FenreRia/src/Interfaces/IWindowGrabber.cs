/*
 * Lists windows asynchronously as a map from handle to string, or null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace SymeBex.FenreRia.Interfaces
{
    public interface IWindowGrabber
    {
        Task<IDictionary<IntPtr, string>?> GetWindowsAsync();
    }
}
