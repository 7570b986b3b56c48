/*
 * Exposes a camera's format and video device, both possibly null.
 */
namespace SymeBex.FenreRia.Interfaces
{
    public interface ICamera
    {
        string? Format { get; }
        string? VideoDevice { get; }
    }
}
