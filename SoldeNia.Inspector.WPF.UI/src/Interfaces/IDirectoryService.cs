using System.Collections.Generic;
using System.Threading.Tasks;

namespace SoldeNia.Inspector.WPF.UI.Interfaces
{
    /// <summary>
    /// The folders of the machine that records the inspection.
    /// </summary>
    public interface IDirectoryService
    {
        Task CreateDirectoryAsync(string directory);

        /// <summary>
        /// The names of the folders in directory.
        /// </summary>
        Task<IEnumerable<string>> GetDirectoriesAsync(string directory);

        Task<IEnumerable<string>> GetAllDrives();
    }
}
