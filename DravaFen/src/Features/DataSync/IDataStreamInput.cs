/*
 * Contract for an input stream that is started at an address, stopped or restarted asynchronously,
 * and raises Connected and Disconnected events. It also carries embedded-data settings, a name, a
 * locked resolution and a read-only transmission type.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using SoldeNia.Standard.Enum;
using SymeBex.DVR;

namespace DravaFen.Features.DataSync
{
    public interface IDataStreamInput
    {
        event EventHandler Connected;
        event EventHandler Disconnected;
        int EmbeddedDataFrequency { get; set; }
        bool IsDataEmbedded { get; set; }
        TransmissionTypes TransmissionType { get; }

        string GetAddress();
        void LockResolution(Size resolution);
        Task RestartInput();
        void SetName(string name);
        Task StartAsync(string address);
        Task StopAsync();
    }
}
