// Stand-in for the web server package's WebServer: serves real HTTP through
// System.Net.HttpListener and hands each request to the first module whose base route it falls under.

using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace EmbedIO
{
    /// <summary>
    /// Always serves through System.Net.HttpListener, because the options' Mode is never read,
    /// whereas EmbedIO's HttpListenerMode can choose EmbedIO's own listener instead.
    /// </summary>
    public class WebServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private volatile bool disposed;

        public WebServer(Action<WebServerOptions> configure)
        {
            var options = new WebServerOptions();
            configure(options);

            foreach (string prefix in options.UrlPrefixes)
            {
                listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            }
        }

        public WebServer(HttpListenerMode mode, string urlPrefix)
            : this(options => options.WithMode(mode).WithUrlPrefix(urlPrefix))
        {
        }

        internal List<WebModule> Modules { get; } = new List<WebModule>();

        internal bool CorsEnabled { get; set; }

        /// <summary>
        /// Listens until the server is disposed; each request is handled on its own task.
        /// </summary>
        public async Task RunAsync()
        {
            listener.Start();

            // Unlike EmbedIO's RunAsync, which takes a cancellation token, this loop ends only
            // when Dispose closes the listener and the pending GetContextAsync then throws.
            while (true)
            {
                HttpListenerContext listenerContext;
                try
                {
                    listenerContext = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (disposed)
                {
                    return;
                }

                _ = Task.Run(() => HandleAsync(listenerContext));
            }
        }

        public void Dispose()
        {
            disposed = true;
            listener.Close();
        }

        private async Task HandleAsync(HttpListenerContext listenerContext)
        {
            var context = new ListenerHttpContext(listenerContext);
            HttpListenerResponse response = listenerContext.Response;

            try
            {
                if (CorsEnabled)
                {
                    response.AddHeader("Access-Control-Allow-Origin", "*");
                    response.AddHeader("Access-Control-Allow-Headers", "*");
                    response.AddHeader("Access-Control-Allow-Methods", "*");

                    if (listenerContext.Request.HttpMethod == "OPTIONS")
                    {
                        return;
                    }
                }

                string path = listenerContext.Request.Url.AbsolutePath;

                foreach (WebModule module in Modules)
                {
                    string relativePath = module.GetRelativePath(path);
                    if (relativePath != null && await module.HandleAsync(context, relativePath).ConfigureAwait(false))
                    {
                        return;
                    }
                }

                throw new HttpException(HttpStatusCode.NotFound);
            }
            catch (HttpException e)
            {
                await WriteErrorAsync(context, e.StatusCode, e.Message).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                await WriteErrorAsync(context, (int)HttpStatusCode.InternalServerError, e.Message).ConfigureAwait(false);
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                    // The client has gone; there is nobody left to answer.
                }
            }
        }

        private static async Task WriteErrorAsync(ListenerHttpContext context, int statusCode, string message)
        {
            if (context.ResponseSent)
            {
                return;
            }

            try
            {
                context.Response.StatusCode = statusCode;
                await context.SendTextAsync(message, "text/plain").ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The client has gone; there is nobody left to answer.
            }
        }
    }
}
