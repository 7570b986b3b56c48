// Stand-in for the web server package's request and response helpers on IHttpContext: JSON through
// Newtonsoft.Json.

using System.Threading.Tasks;
using Newtonsoft.Json;

namespace EmbedIO
{
    public static class HttpContextExtensions
    {
        public static Task<string> GetRequestBodyAsStringAsync(this IHttpContext context)
        {
            return ((ListenerHttpContext)context).ReadBodyAsync();
        }

        /// <summary>
        /// Reads the request body as JSON; an empty body gives default(T), a body that does not
        /// bind to T answers 400.
        /// </summary>
        public static async Task<T> GetRequestDataAsync<T>(this IHttpContext context)
        {
            string body = await context.GetRequestBodyAsStringAsync().ConfigureAwait(false);

            try
            {
                return JsonConvert.DeserializeObject<T>(body);
            }
            catch (JsonException e)
            {
                throw HttpException.BadRequest(e.Message);
            }
        }

        public static Task SendDataAsync(this IHttpContext context, object data)
        {
            return ((ListenerHttpContext)context).SendTextAsync(JsonConvert.SerializeObject(data), "application/json");
        }
    }
}
