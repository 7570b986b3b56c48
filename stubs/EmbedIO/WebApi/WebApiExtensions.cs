// Stand-in for the web server package's WithWebApi: adds a WebApiModule under a base route.

using System;

namespace EmbedIO.WebApi
{
    public static class WebApiExtensions
    {
        public static WebServer WithWebApi(this WebServer server, string baseRoute, Action<WebApiModule> configure)
        {
            var module = new WebApiModule();
            configure(module);
            server.Modules.Add(new WebModule(baseRoute, module.HandleAsync));
            return server;
        }
    }
}
