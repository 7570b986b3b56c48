// Stand-in for the web server package's WebApiModule: dispatches requests to controller methods by
// their Route attributes, binds route parameters by name and answers with the return value as JSON.

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using EmbedIO.Routing;

namespace EmbedIO.WebApi
{
    public sealed class WebApiModule
    {
        private readonly List<ControllerRoute> routes = new List<ControllerRoute>();

        public WebApiModule WithController<TController>()
            where TController : WebApiController, new()
        {
            return WithController(() => new TController());
        }

        public WebApiModule WithController<TController>(Func<TController> factory)
            where TController : WebApiController
        {
            foreach (MethodInfo method in typeof(TController).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                foreach (RouteAttribute route in method.GetCustomAttributes<RouteAttribute>())
                {
                    routes.Add(new ControllerRoute(route.Verb, Split(route.Route), method, () => factory()));
                }
            }

            return this;
        }

        internal async Task<bool> HandleAsync(ListenerHttpContext context, string relativePath)
        {
            if (!Enum.TryParse(context.Inner.Request.HttpMethod, true, out HttpVerbs verb))
            {
                return false;
            }

            string[] segments = Split(relativePath);

            foreach (ControllerRoute route in routes)
            {
                if (route.Verb == verb && route.TryMatch(segments, out Dictionary<string, string> values))
                {
                    await InvokeAsync(context, route, values).ConfigureAwait(false);
                    return true;
                }
            }

            return false;
        }

        private static async Task InvokeAsync(ListenerHttpContext context, ControllerRoute route, Dictionary<string, string> values)
        {
            WebApiController controller = route.Factory();
            controller.HttpContext = context;

            MethodInfo method = route.Method;
            object[] arguments = method.GetParameters().Select(p => Bind(p, values)).ToArray();

            object result;
            try
            {
                result = method.Invoke(controller, arguments);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }

            Type returnType = method.ReturnType;
            if (result is Task task)
            {
                await task.ConfigureAwait(false);

                // The declared type decides: an async Task method runs as a Task<T> of an internal type.
                if (!returnType.IsGenericType)
                {
                    return;
                }

                result = returnType.GetProperty("Result").GetValue(task);
            }
            else if (returnType == typeof(void))
            {
                return;
            }

            if (!context.ResponseSent)
            {
                await context.SendDataAsync(result).ConfigureAwait(false);
            }
        }

        private static object Bind(ParameterInfo parameter, Dictionary<string, string> values)
        {
            if (!values.TryGetValue(parameter.Name, out string value))
            {
                return parameter.HasDefaultValue ? parameter.DefaultValue
                    : parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
            }

            try
            {
                return TypeDescriptor.GetConverter(parameter.ParameterType).ConvertFromString(null, CultureInfo.InvariantCulture, value);
            }
            catch (Exception)
            {
                throw HttpException.BadRequest($"Route parameter {parameter.Name}: \"{value}\" is invalid.");
            }
        }

        private static string[] Split(string path)
        {
            return path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        }

        private sealed class ControllerRoute
        {
            private readonly string[] template;

            internal ControllerRoute(HttpVerbs verb, string[] template, MethodInfo method, Func<WebApiController> factory)
            {
                Verb = verb;
                this.template = template;
                Method = method;
                Factory = factory;
            }

            internal HttpVerbs Verb { get; }

            internal MethodInfo Method { get; }

            internal Func<WebApiController> Factory { get; }

            internal bool TryMatch(string[] segments, out Dictionary<string, string> values)
            {
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (segments.Length != template.Length)
                {
                    return false;
                }

                for (int i = 0; i < template.Length; i++)
                {
                    string part = template[i];
                    if (part.StartsWith("{") && part.EndsWith("}"))
                    {
                        values[part.Substring(1, part.Length - 2)] = Uri.UnescapeDataString(segments[i]);
                    }
                    else if (!string.Equals(part, segments[i], StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }
}
