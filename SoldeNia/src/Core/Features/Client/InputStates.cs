using SoldeNia.Core.Enums;
using SoldeNia.Standard.Models;

namespace SoldeNia.Core.Features.Client
{
    // The state of each kind of input of a channel. IsInitialized tells whether that input is
    // started; states with equal values are equal.

    public record LivesourceState
    {
        public string DeviceName { get; set; }

        public string Input { get; set; }

        public string Format { get; set; }

        public bool? IsInitialized { get; set; }
    }

    public record IPCameraState
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public string CameraName { get; set; }

        public string IPAddress { get; set; }

        public bool? IsInitialized { get; set; }
    }

    public record RTSPAddressState
    {
        public string RTSPAddress { get; set; }

        public CommunicationProtocols Protocol { get; set; }

        /// <summary>
        /// Further options given to the stream after the transport option.
        /// </summary>
        public string Advanced { get; set; }

        public bool? IsInitialized { get; set; }
    }

    public record ScreenCaptureState
    {
        public string Monitor { get; set; }

        public bool? IsInitialized { get; set; }
    }

    public record WindowCaptureState
    {
        public string WindowName { get; set; }

        /// <summary>
        /// The window's handle, written as text.
        /// </summary>
        public string Pointer { get; set; }

        public bool? IsInitialized { get; set; }
    }

    public record PresentationInputState
    {
        public Presentation Presentation { get; set; }

        /// <summary>
        /// The channel of the presentation that this input plays.
        /// </summary>
        public Channel Channel { get; set; }

        /// <summary>
        /// The address of a one-time stream.
        /// </summary>
        public string OneTimeURL { get; set; }

        public bool? IsInitialized { get; set; }
    }

    public record RayfinInputState
    {
        public string IP { get; set; }

        public string Name { get; set; }

        public bool? IsInitialized { get; set; }
    }
}
