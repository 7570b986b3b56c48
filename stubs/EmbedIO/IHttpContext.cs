// Stand-in for the web server package's IHttpContext: the request being answered, as a controller
// sees it.

namespace EmbedIO
{
    public interface IHttpContext
    {
        IHttpResponse Response { get; }
    }
}
