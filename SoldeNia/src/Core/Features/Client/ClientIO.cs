using System.Collections.Generic;
using System.Drawing;
using SoldeNia.Core.Models;
using SoldeNia.Standard.Enum;

namespace SoldeNia.Core.Features.Client
{
    /// <summary>
    /// What a client offers: the inputs it can take and the outputs it can send.
    /// </summary>
    public record ClientIO(InputOptions Inputs, OutputOptions Outputs);

    /// <summary>
    /// The inputs a client can take: its capture cards, the network cameras and windows it sees,
    /// and the Rayfin cameras it found.
    /// </summary>
    public record InputOptions(
        IEnumerable<CaptureCardDescription> CaptureCards,
        IEnumerable<IPCameraDescription> IPCameras,
        IEnumerable<WindowDescription> Windows,
        IEnumerable<IPCameraDescription> RayfinCameras);

    /// <summary>
    /// The outputs a client can send: the encoders of each transmission type, the servers, and the
    /// bit rates, resolutions and frame rates it may stream at.
    /// </summary>
    public record OutputOptions(
        Dictionary<TransmissionTypes, IEnumerable<string>> Encoders,
        IEnumerable<ServerId> Servers,
        IEnumerable<int> BitRates,
        IEnumerable<Size> Resolutions,
        IEnumerable<double> FrameRates);
}
