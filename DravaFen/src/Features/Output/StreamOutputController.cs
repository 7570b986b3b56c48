/*
 * Binds the SignalR hub's Start and Stop messages to starting and stopping the given stream
 * output. The constructor registers both handlers and keeps no state.
 */
using Microsoft.AspNetCore.SignalR.Client;
using SymeBex.Helpers;

namespace DravaFen.Features.Output
{
  public class StreamOutputController
  {
    public StreamOutputController(
      HubConnection hub,
      StreamOutput output)
    {
      hub.On("Start", async () =>
      {
        await output.StartAsync();
      });

      hub.On("Stop", async () =>
      {
        await output.StopAsync();
      });
    }
  }
}
