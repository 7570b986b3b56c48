/*
 * Streams from a settable, possibly null plugin source to an address given to Start, with bitrate,
 * an encoder chosen by name, a login timeout, and a nullable started state that has its own event.
 */
using MPLATFORMLib;
using System;
using System.Collections.Generic;

namespace SymeBex.FenreRia.Interfaces
{
    public interface IStreamer
    {
        event EventHandler<bool?> IsStartedChanged;
        int Bitrate { get; set; }
        IEnumerable<string> Encoders { get; }
        bool? IsStarted { get; }
        IMPlugins? Source { get; set; }
        void SetEncoder(string encoder);
        void SetLoginTimeout(TimeSpan timeout);
        void Start(string address);
        void StopStreaming();
    }
}
