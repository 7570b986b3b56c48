/*
 * Contract for a running recording that an encoder returns: events report file start, split,
 * completion, duration, disk-full and aborts, while members control splitting, naming and stopping
 * and expose the codec and current path.
 */
using System;
using System.Threading.Tasks;
using MPLATFORMLib;

namespace SymeBex.DVR.Models;

public interface ITransport
{
    event EventHandler DiskFull;
    event EventHandler<string> FileCompleted;
    event EventHandler<string> FileSplit;
    event EventHandler<string> FileStarted;
    event EventHandler<TimeSpan> RecordingDurationChanged;
    event EventHandler<string> TransportAborted;

    string Codec { get; }
    string Path { get; }
    bool ReevaluateTagsOnSplit { get; set; }

    void DisableSplitting();
    void EnableSplitting();
    eMState GetState();
    void SetPath(Func<string> path);
    void Split(string name);
    void Split();
    Task StopAsync();
}
