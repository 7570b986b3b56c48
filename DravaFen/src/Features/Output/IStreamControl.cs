/*
 * Contract that holds the settable parameters of an outgoing stream: bit rate, frame rate,
 * resolution, encoder, presentation, server, computer name and the selected streamer. Transmission
 * type is set only through a method.
 */
using System.Drawing;

using SoldeNia.Core.Models;
using SoldeNia.Standard.Enum;
using SoldeNia.Standard.Models;
using DravaFen.Extensions;

namespace DravaFen.Features.Output
{
    public interface IStreamControl
    {
        int BitRate { get; set; }
        string ComputerName { get; set; }
        string Encoder { get; set; }
        double FrameRate { get; set; }
        Presentation Presentation { get; set; }
        Size Resolution { get; set; }
        ServerId SelectedServer { get; set; }
        IStreamOutput SelectedStreamer { get; set; }

        void SetTransmissionType(TransmissionTypes transmissionType);
    }
}
