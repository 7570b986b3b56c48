/*
 * Serves canned JSON from a local HttpListener so that REST calls can be tested without a camera.
 * A background loop records each request's route. It answers with the reply stored under that
 * route, or with a 404. The collection definition runs the Rayfin camera collection apart from all
 * others, so fixed ports are not claimed by concurrent tests.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using DravaFen.Features.Rayfin;

namespace DravaFen.Tests.Rayfin
{
    /// <summary>
    /// A camera's REST answers on 127.0.0.1 at RestHelper's port: a reply per route, else 404.
    /// </summary>
    sealed class FakeCamera : IDisposable
    {
        readonly HttpListener listener = new();
        public readonly ConcurrentQueue<string> Requests = new();
        public readonly ConcurrentDictionary<string, string> Replies = new();

        public FakeCamera()
        {
            listener.Prefixes.Add("http://127.0.0.1:8080/api/");
            listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public RestHelper Rest { get; } = new RestHelper(new RayfinIPService { IPAddress = IPAddress.Loopback.ToString() });

        async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and returning there is
                // what ends the loop.
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                // The route is the path after /api, so /api/status gives /status, which is the key
                // Replies must use.
                var route = context.Request.Url.AbsolutePath.Substring("/api".Length);
                Requests.Enqueue(route);
                if (Replies.TryGetValue(route, out var reply))
                {
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }

    [CollectionDefinition("Rayfin camera", DisableParallelization = true)]
    public class RayfinCameraCollection { }
}
