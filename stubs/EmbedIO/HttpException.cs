// Stand-in for the web server package's HttpException: thrown by a handler to answer with a status
// code and a message.

using System;
using System.Net;

namespace EmbedIO
{
    public class HttpException : Exception
    {
        public HttpException(HttpStatusCode statusCode)
            : this(statusCode, statusCode.ToString())
        {
        }

        public HttpException(HttpStatusCode statusCode, string message)
            : base(message)
        {
            StatusCode = (int)statusCode;
        }

        internal int StatusCode { get; }

        public static HttpException BadRequest(string message) => new HttpException(HttpStatusCode.BadRequest, message);
    }
}
