/*
 * Contract for starting a recording from a source and a file-name factory, either letting the
 * encoder choose codec and scaling or passing them explicitly.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using MPLATFORMLib;

namespace SymeBex.DVR.Models;

public interface IEncoder
{
    bool ForceScaling { get; set; }
    bool UseGPU { get; set; }

    eMState GetState();
    void SetSplitTime(TimeSpan splitTime);

    Task<ITransport> StartAsync(Func<string> path, IMObject input);

    Task<ITransport> StartAsync(Func<string> path, IMObject input, string codec, string bitrate, Size resolution,
        double fps, string protocol);
}
