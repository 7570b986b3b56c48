// Stand-in for the web server package's HttpListenerMode. Every mode listens through
// System.Net.HttpListener here.

namespace EmbedIO
{
    public enum HttpListenerMode
    {
        EmbedIO,
    }
}
