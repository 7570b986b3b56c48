using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using DravaFen.API.Interfaces;
using System.Collections.Generic;

namespace DravaFen.API.Controllers
{
    public class StatsController : WebApiController
    {
        /// <summary>
        /// Both routes run the same handler and answer with the same one-entry dictionary, {"Pong":
        /// true}.
        /// </summary>
        [Route(HttpVerbs.Get, "/ping")]
        [Route(HttpVerbs.Get, "/pingencoder")]
        public Dictionary<string, bool> Ping() => new()
        {
            { "Pong", true }
        };
    }
}
