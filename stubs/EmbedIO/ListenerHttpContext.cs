// Stand-in for the web server package's HTTP context: wraps the HttpListenerContext of one request.

using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace EmbedIO
{
    internal sealed class ListenerHttpContext : IHttpContext
    {
        private string body;

        internal ListenerHttpContext(HttpListenerContext inner)
        {
            Inner = inner;
            Response = new ListenerHttpResponse(inner.Response);
        }

        public IHttpResponse Response { get; }

        internal HttpListenerContext Inner { get; }

        internal bool ResponseSent { get; private set; }

        /// <summary>
        /// The body can be read from the network once; later reads get the same text.
        /// </summary>
        internal async Task<string> ReadBodyAsync()
        {
            if (body == null)
            {
                HttpListenerRequest request = Inner.Request;
                using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
                body = await reader.ReadToEndAsync().ConfigureAwait(false);
            }

            return body;
        }

        internal async Task SendTextAsync(string text, string contentType)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            HttpListenerResponse response = Inner.Response;

            ResponseSent = true;
            response.ContentType = contentType + "; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }

        internal async Task SendFileAsync(string path, string contentType)
        {
            HttpListenerResponse response = Inner.Response;

            ResponseSent = true;
            response.ContentType = contentType;
            using FileStream file = File.OpenRead(path);
            response.ContentLength64 = file.Length;

            if (Inner.Request.HttpMethod != "HEAD")
            {
                await file.CopyToAsync(response.OutputStream).ConfigureAwait(false);
            }
        }

        private sealed class ListenerHttpResponse : IHttpResponse
        {
            private readonly HttpListenerResponse response;

            internal ListenerHttpResponse(HttpListenerResponse response)
            {
                this.response = response;
            }

            public int StatusCode
            {
                get => response.StatusCode;
                set => response.StatusCode = value;
            }
        }
    }
}
