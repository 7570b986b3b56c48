/*
 * Stream output that starts from an untyped input, stops asynchronously, and raises
 * IsStartedChanged when its started state changes.
 */
using System;
using System.Threading.Tasks;

namespace DravaFen.Features.Output
{
    public interface IStreamOutput
    {
        event EventHandler<bool> IsStartedChanged;
        bool IsStarted { get; }

        Task StartAsync(object input);
        Task StopAsync();
    }
}
