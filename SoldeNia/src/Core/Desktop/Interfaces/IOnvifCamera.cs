/*
 * Exposes a camera's name and IP address as read-only strings.
 */
namespace SoldeNia.Core.Desktop.Interfaces
{
    public interface IOnvifCamera
    {
        string CameraName { get; }
        string IPAddress { get; }
    }
}
