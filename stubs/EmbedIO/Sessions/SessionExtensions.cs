// Stand-in for the web server package's local session manager. No controller here reads a session,
// so none is kept.

namespace EmbedIO.Sessions
{
    public static class SessionExtensions
    {
        public static WebServer WithLocalSessionManager(this WebServer server)
        {
            return server;
        }
    }
}
