// Stand-in for the web server package's Route attribute: marks a controller method with the verb and
// the route, below the module's base route, that it answers. "{name}" segments bind to the method
// parameter of that name.

using System;

namespace EmbedIO.Routing
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class RouteAttribute : Attribute
    {
        public RouteAttribute(HttpVerbs verb, string route)
        {
            Verb = verb;
            Route = route;
        }

        internal HttpVerbs Verb { get; }

        internal string Route { get; }
    }
}
