// Stand-in for the web server package's CORS module: every origin, header and method is allowed, and
// preflight OPTIONS requests are answered at once.

namespace EmbedIO.Security
{
    public static class CorsExtensions
    {
        public static WebServer WithCors(this WebServer server)
        {
            server.CorsEnabled = true;
            return server;
        }
    }
}
