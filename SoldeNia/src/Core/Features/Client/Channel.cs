using System;
using SoldeNia.Core.Enums;

namespace SoldeNia.Core.Features.Client
{
    /// <summary>
    /// One video channel of a client as it is sent to the hub and kept in profiles: which input it
    /// takes (SelectedType), the state of each of its inputs and its output. Index is zero-based.
    /// </summary>
    public class Channel : IEquatable<Channel>
    {
        public Channel(int index)
        {
            Index = index;
        }

        public int Index { get; set; }

        public string Name { get; set; }

        public InputTypes SelectedType { get; set; }

        public int PresentationId { get; set; }

        public LivesourceState LivesourceState { get; set; }

        public IPCameraState IPCameraState { get; set; }

        public RTSPAddressState RTSPAddressState { get; set; }

        public ScreenCaptureState ScreenCaptureState { get; set; }

        public WindowCaptureState WindowCaptureState { get; set; }

        public PresentationInputState PresentationInputState { get; set; }

        public RayfinInputState RayfinInputState { get; set; }

        public Output Output { get; set; }

        /// <summary>
        /// Two channels are equal when they take the same input in the same state: index, name,
        /// selected type and every input state. The output is not compared, since it is applied
        /// whether or not the input changes.
        /// </summary>
        public bool Equals(Channel other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;

            return Index == other.Index
                && Name == other.Name
                && SelectedType == other.SelectedType
                && Equals(LivesourceState, other.LivesourceState)
                && Equals(IPCameraState, other.IPCameraState)
                && Equals(RTSPAddressState, other.RTSPAddressState)
                && Equals(ScreenCaptureState, other.ScreenCaptureState)
                && Equals(WindowCaptureState, other.WindowCaptureState)
                && Equals(PresentationInputState, other.PresentationInputState)
                && Equals(RayfinInputState, other.RayfinInputState);
        }

        public override bool Equals(object obj) => Equals(obj as Channel);

        public override int GetHashCode() => HashCode.Combine(Index, Name, SelectedType);
    }
}
