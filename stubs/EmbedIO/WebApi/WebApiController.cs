// Stand-in for the web server package's WebApiController: the base of the REST controllers. A new
// controller is made for every request, with HttpContext set to that request.

namespace EmbedIO.WebApi
{
    public abstract class WebApiController
    {
        public IHttpContext HttpContext { get; internal set; }
    }
}
