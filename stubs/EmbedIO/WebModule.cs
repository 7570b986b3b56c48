// Stand-in for the web server package's modules: a handler registered on a WebServer under a base
// route.

using System;
using System.Threading.Tasks;

namespace EmbedIO
{
    internal sealed class WebModule
    {
        private readonly Func<ListenerHttpContext, string, Task<bool>> handler;

        internal WebModule(string baseRoute, Func<ListenerHttpContext, string, Task<bool>> handler)
        {
            BaseRoute = baseRoute.TrimEnd('/');
            this.handler = handler;
        }

        internal string BaseRoute { get; }

        /// <summary>
        /// Returns the part of the path below the base route, starting with "/", or null when the
        /// path is not under the base route.
        /// </summary>
        internal string GetRelativePath(string path)
        {
            if (!path.StartsWith(BaseRoute, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string rest = path.Substring(BaseRoute.Length);
            if (rest.Length == 0)
            {
                return "/";
            }

            return rest[0] == '/' ? rest : null;
        }

        /// <summary>
        /// Answers the request and returns true, or returns false when the module has nothing for it.
        /// </summary>
        internal Task<bool> HandleAsync(ListenerHttpContext context, string relativePath) => handler(context, relativePath);
    }
}
