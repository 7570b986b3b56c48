/*
 * Resolves an RTSP address from credentials and IP address, or null.
 */
using System.Threading.Tasks;


namespace SymeBex.FenreRia.Interfaces
{
    public interface IRTSPGrabber
    {
        Task<System.Uri?> GetRTSPUriAsync(string username, string password, string ipAddress);  
    }
}
