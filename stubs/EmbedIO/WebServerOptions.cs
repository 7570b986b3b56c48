// Stand-in for the web server package's WebServerOptions: the URL prefixes and listener mode that a
// WebServer is built with.

using System.Collections.Generic;

namespace EmbedIO
{
    public sealed class WebServerOptions
    {
        internal List<string> UrlPrefixes { get; } = new List<string>();

        internal HttpListenerMode Mode { get; private set; }

        public WebServerOptions WithUrlPrefix(string urlPrefix)
        {
            UrlPrefixes.Add(urlPrefix);
            return this;
        }

        public WebServerOptions WithMode(HttpListenerMode mode)
        {
            Mode = mode;
            return this;
        }
    }
}
