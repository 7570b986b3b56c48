using System.Threading.Tasks;

namespace SoldeNia.Inspector.WPF.UI.Interfaces
{
    /// <summary>
    /// Takes the folder that the inspection records into.
    /// </summary>
    public interface IInspectionDirectoryService
    {
        Task SetInspectionDirectoryAsync(string directory);
    }
}
