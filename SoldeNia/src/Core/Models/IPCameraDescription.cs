namespace SoldeNia.Core.Models
{
    /// <summary>
    /// A network camera found on the network: its name and IP address.
    /// </summary>
    public record IPCameraDescription(string CameraName, string IPAddress);
}
