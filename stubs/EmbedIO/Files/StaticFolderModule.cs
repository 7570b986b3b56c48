// Stand-in for the web server package's file module: answers GET and HEAD with the file at the
// request path below a folder, and index.html for a folder.

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace EmbedIO.Files
{
    internal sealed class StaticFolderModule
    {
        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" },
            { ".htm", "text/html" },
            { ".css", "text/css" },
            { ".js", "text/javascript" },
            { ".json", "application/json" },
            { ".txt", "text/plain" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".svg", "image/svg+xml" },
            { ".ico", "image/x-icon" },
            { ".zip", "application/zip" },
        };

        private readonly string root;
        private readonly bool isImmutable;

        internal StaticFolderModule(string fileSystemPath, bool isImmutable)
        {
            root = Path.GetFullPath(fileSystemPath);
            this.isImmutable = isImmutable;
        }

        internal async Task<bool> HandleAsync(ListenerHttpContext context, string relativePath)
        {
            string method = context.Inner.Request.HttpMethod;
            if (method != "GET" && method != "HEAD")
            {
                return false;
            }

            string path = Path.GetFullPath(Path.Combine(root, relativePath.TrimStart('/')));
            if (!path.StartsWith(root, StringComparison.Ordinal))
            {
                return false;
            }

            if (Directory.Exists(path))
            {
                path = Path.Combine(path, "index.html");
            }

            if (!File.Exists(path))
            {
                return false;
            }

            if (isImmutable)
            {
                context.Inner.Response.AddHeader("Cache-Control", "public, max-age=31536000, immutable");
            }

            string contentType = ContentTypes.TryGetValue(Path.GetExtension(path), out string type) ? type : "application/octet-stream";
            await context.SendFileAsync(path, contentType).ConfigureAwait(false);
            return true;
        }
    }
}
