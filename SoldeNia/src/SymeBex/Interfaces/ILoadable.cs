using System.Threading.Tasks;

namespace SymeBex.Interfaces
{
    /// <summary>
    /// An object that reads its kept settings back, from its store or from a given file.
    /// </summary>
    public interface ILoadable
    {
        Task LoadSettingsAsync();

        Task LoadSettingsAsync(string path);
    }
}
