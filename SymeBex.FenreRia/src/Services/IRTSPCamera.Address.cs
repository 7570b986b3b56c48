/*
 * Adds to the partial IRTSPCamera an async RTSP address lookup that may yield null.
 */
using System;
using System.Threading.Tasks;


namespace SymeBex.FenreRia.Services
{
    public partial interface IRTSPCamera
    {
        Task<Uri?> GetRTSPAddress();
    }
}
