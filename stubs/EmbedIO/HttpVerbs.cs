// Stand-in for the web server package's HttpVerbs: the request methods that routes name.

namespace EmbedIO
{
    public enum HttpVerbs
    {
        Get,
        Post,
        Put,
    }
}
