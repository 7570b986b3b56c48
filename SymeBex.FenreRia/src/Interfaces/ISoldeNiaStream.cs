using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using GalaSoft.MvvmLight.CommandWpf;

using MPLATFORMLib;

using SoldeNia.Standard.Enum;


namespace SymeBex.FenreRia.Interfaces
{
    /// <summary>
    /// Interface for an output that SoldeNia can connect to and stream through, e.g. NDI or UDP
    /// </summary> 
    public interface ISoldeNiaStream
    {
        /// <summary>
        /// The plugin given is the source that this output streams.
        /// </summary>
        Task StartAsync(IMPlugins plugin);
        Task StopAsync();

        /// <summary>
        /// Properties are read and written as name and string pairs, and the names depend on the
        /// transport.
        /// </summary>
        void PropsGet(string propertyName, out string value);
        void PropsSet(string propertyName, string value);

        /// <summary>
        /// The unit of BitRate is not stated.
        /// </summary>
        int BitRate { get; set; }
        /// <summary>
        /// The current encoder, this may sometimes auto-change depending on parameters - i.e. 10-bit encoding will enforce a valid encoder
        /// </summary>
        string Encoder { get; set; }
        /// <summary>
        /// All available alternate encoders
        /// </summary>
        IEnumerable<string> Encoders { get; }
        /// <summary>
        /// Latency can also be set through SetLatencyCmd so that views can bind to it.
        /// </summary>
        int Latency { get; set; }
        RelayCommand<int> SetLatencyCmd { get; }
        TransmissionTypes TransmissionType { get; }

        //Events

        event EventHandler Disconnected;
        /// <summary>
        /// Error and Warning carry a message string rather than an exception.
        /// </summary>
        event EventHandler Connected;
        event EventHandler<string> Error;
        event EventHandler<string> Warning;
    }
}
