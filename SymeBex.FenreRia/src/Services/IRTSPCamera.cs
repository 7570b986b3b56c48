/*
 * Adds read-only Username and Password members to the partial RTSP camera contract.
 */
namespace SymeBex.FenreRia.Services
{
    public partial interface IRTSPCamera
    {
        string Username { get; }
        string Password { get; }
    }
}
