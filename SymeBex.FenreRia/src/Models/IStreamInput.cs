using MPLATFORMLib;
using SoldeNia.Standard.Enum;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Models
{
    /// <summary>
    /// Interface for a stream input for the live tab. Ideally these would only be raw source streams - e.g. raw capture through Blackmagic Design Decklink or raw camera stream using MediaFoundation.
    /// </summary>
    public interface IStreamInput
    {
        //Events
        event EventHandler Connected;
        /// <summary>
        /// HardReset is a separate event from Disconnected.
        /// </summary>
        event EventHandler Disconnected;
        event EventHandler HardReset;
        event EventHandler<Size> ResolutionChanged;

        /// <summary>
        /// Returns the network address of the IStreamInput. If it is not available, null is returned.
        /// </summary>
        /// <returns></returns>        
        string GetAddress();
        /// <summary>
        /// GetFrame returns the current frame in MPlatform's MFrame type.
        /// </summary>
        MFrame GetFrame();
        IMObject GetMObject();

        /// <summary>
        /// Returns the name of the IStreamInput. If it is not available, null is returned.
        /// </summary>
        /// <remarks>This may return the device name or a fallback.</remarks>
        /// <returns></returns>
        string GetName();
        Size GetResolution();
        /// <summary>
        /// Locks the resolution of the input
        /// </summary>
        /// <param name="resolution">Resolution to lock the input to</param>
        void LockResolution(Size resolution);
        /// <summary>
        /// The address is given to StartAsync, so one input can start on different addresses.
        /// </summary>
        Task StartAsync(string address);
        Task StopAsync();
        
        /// <summary>
        /// Indicates if the input has a valid signal
        /// </summary>
        bool HasSignal { get; }

        /// <summary>
        /// The type of transmission, e.g. LAN for a camera, or MCard for a Blackmagic card
        /// </summary>
        TransmissionTypes TransmissionType { get; }
    }
}
