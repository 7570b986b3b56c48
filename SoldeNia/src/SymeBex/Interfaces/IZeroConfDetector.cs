using SymeBex.Droid;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SymeBex.Interfaces
{
    /// <summary>
    /// Finds the cameras that advertise themselves over Zeroconf.
    /// </summary>
    public interface IZeroConfDetector
    {
        Task<IEnumerable<CameraInfo>> GetCamerasAsync();
    }
}
