using System.Threading.Tasks;

namespace SoldeNia.Standard.Interfaces
{
    /// <summary>
    /// An object whose settings are stored, and applied again from a stored copy of itself.
    /// </summary>
    public interface ISetting
    {
        Task ApplySettingsAsync(object clone);
    }
}
