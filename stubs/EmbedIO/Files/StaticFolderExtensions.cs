// Stand-in for the web server package's WithStaticFolder: serves the files of a folder under a base
// route.

namespace EmbedIO.Files
{
    public static class StaticFolderExtensions
    {
        public static WebServer WithStaticFolder(this WebServer server, string baseRoute, string fileSystemPath, bool isImmutable)
        {
            server.Modules.Add(new WebModule(baseRoute, new StaticFolderModule(fileSystemPath, isImmutable).HandleAsync));
            return server;
        }
    }
}
