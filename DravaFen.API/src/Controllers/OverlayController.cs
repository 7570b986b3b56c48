using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using Newtonsoft.Json;
using DravaFen.API.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DravaFen.API.Controllers
{
    /// <summary>
    /// Sets and clears the remote text overlay. The line number comes from the route.
    /// </summary>
    public class OverlayController : WebApiController
    {
        private readonly IIntegrityElementsOverlayer overlayer;

        public OverlayController(IIntegrityElementsOverlayer overlayer)
        {
            this.overlayer = overlayer;
        }

        [Route(HttpVerbs.Get, "/clearremoteoverlay")]
        [Route(HttpVerbs.Get, "/clear")]
        public void ClearRemoteOvelay()
        {
            overlayer.ClearOverlays();
        }

        [Route(HttpVerbs.Get, "/overlaytext/{line}/{text}")]
        public async Task SetRemoteOverlay(int line, string text)
        {
            try
            {
                // Every exception from OverlayText is reported as an out-of-range line, with the 0
                // to 35 range quoted in the message.
                overlayer.OverlayText(line, text);
            }
            catch
            {
                throw new HttpException(HttpStatusCode.BadRequest, $"Line number must be between 0 and 35.");
            }
        }

        [Route(HttpVerbs.Post, "/overlaytext/{line}")]
        public async Task SetRemoteOverlay(
                int line
            )
        {
            // Only the value of the first entry is used, and its key is ignored. A null or empty
            // body does nothing and still returns success.
            var data = await HttpContext.GetRequestDataAsync<Dictionary<string, string>>();

            if (data != null && data.Any())
            {
                try
                {
                    overlayer.OverlayText(line, data.First().Value);
                }
                catch
                {
                    throw new HttpException(HttpStatusCode.BadRequest, $"Line number must be between 0 and 35.");
                }
            }
        }
    }
}
