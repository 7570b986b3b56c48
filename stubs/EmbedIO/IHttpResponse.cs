// Stand-in for the web server package's IHttpResponse: the response being written.

namespace EmbedIO
{
    public interface IHttpResponse
    {
        int StatusCode { get; set; }
    }
}
