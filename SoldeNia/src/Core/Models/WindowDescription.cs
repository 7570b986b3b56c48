namespace SoldeNia.Core.Models
{
    /// <summary>
    /// A window that can be captured: its title and its handle written as text. Two descriptions
    /// of the same title and handle are equal, so a saved one is found again in a fresh list.
    /// </summary>
    public record WindowDescription(string Name, string WindowHandle);
}
