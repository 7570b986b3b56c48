/*
 * Subscribes to the hub's GetEncoders message with a handler that returns without doing anything.
 */
using Microsoft.AspNetCore.SignalR.Client;
using MPLATFORMLib;

namespace DravaFen.Features.Output
{
  public class WebRTCOutputSignalRController
  {
    public WebRTCOutputSignalRController(
      HubConnection hub,
      MWebRTC_PluginClass webrtc)
    {
      hub.On("GetEncoders", () =>
      {
        return;
      });
    }
  }
}
