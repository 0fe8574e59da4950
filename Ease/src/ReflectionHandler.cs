/*
 * Binds a single attributed method to the router as a request handler. The constructor reads the
 * method's HTTP verbs and route once. ProcessRequest then rejects the request if the verb, the URL
 * pattern or full URL consumption fails, or if any argument cannot be filled. Arguments come from
 * the context, route parameters, the query string or null. It invokes the method, inline or on the
 * server's main scheduler, awaits any returned task and writes the result. An early return leaves
 * the request unclosed, so the owning router moves on to its next handler.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Ease
{
    class ReflectionHandler : IHttpRouterRequestHandler
    {
        Router _owner;
        MethodInfo _method;
        object _instance;
        string _urlPattern;
        bool _runOnMainThread;
        string[] _httpMethods;

        public ReflectionHandler(Router owner, MethodInfo method, object instance)
        {
            _owner = owner;
            _method = method;
            _instance = instance;
            // A method with no HttpMethodAttribute falls back to GET only.
            _httpMethods = _method.GetCustomAttributes(typeof(HttpMethodAttribute), false)
                                 .Cast<HttpMethodAttribute>()
                                 .Select(x => x.Method)
                                 .ToArray();
            if (_httpMethods.Length == 0)
                _httpMethods = new[] { "GET" };

            // Single throws if the method carries more than one HttpRouteAttribute.
            var attr = _method.GetCustomAttributes(typeof(HttpRouteAttribute), false)
                .Cast<HttpRouteAttribute>().Single();
            _urlPattern = attr.Route;
            _runOnMainThread = attr.RunOnMainThread;
        }

        public async Task ProcessRequest(RouterContext ctx)
        {
            // Skip while an exception is pending
            if (ctx.Exception != null)
                return;

            // Method match
            if (_httpMethods.Length > 0 && !_httpMethods.Contains(ctx.Request.HttpMethod, StringComparer.InvariantCultureIgnoreCase))
                return;

            // Url match
            if (!ctx.MatchUrlPattern(_urlPattern))
                return;

            // A partial prefix match is not enough; the pattern must account for the whole
            // remaining URL.
            if (!ctx.IsUrlFullyConsumed)
                return;

            // Work out arguments
            var parms = _method.GetParameters();
            object[] p = new object[parms.Length];
            for (int i = 0; i < parms.Length; i++)
            {
                var pi = parms[i];

                // Pass the context if it's a RouterContext
                if (pi.ParameterType == typeof(RouterContext))
                {
                    p[i] = ctx;
                    continue;
                }

                // Match with parameter
                if (ctx.Parameters.Contains(pi.Name))
                {
                    // Route parameters win over query values of the same name; a value that does
                    // not convert (e.g. "abc" for an int) throws, and the owning router records it
                    // as ctx.Exception.
                    p[i] = ConvertParameter(pi, ctx.Parameters.Get<string>(pi.Name));
                    continue;
                }

                // Match with query param
                var querystring = ctx.Request.QueryString.GetValues(pi.Name);
                if (querystring != null && querystring.Length >= 1)
                {
                    // Only the first value is used when a query key repeats, e.g. ?id=3&id=4 binds
                    // 3.
                    p[i] = ConvertParameter(pi, querystring[0]);
                    continue;
                }

                // Is it a default empty?
                if (pi.ParameterType.IsClass || Nullable.GetUnderlyingType(pi.ParameterType) != null)
                {
                    p[i] = null;
                    continue;
                }

                // Don't know, skip this request
                return;
            }

            // Invoke the method
            object r;
            var scheduler = ResolveTaskScheduler(ctx);
            if (scheduler != null)
            {
                // DoNotWrapExceptions lets the method's own exception surface instead of a
                // TargetInvocationException; if the method returns a Task, r is that Task, which
                // is awaited below.
                r = await Task.Factory.StartNew(() => _method.Invoke(_instance, BindingFlags.DoNotWrapExceptions, null, p, null), CancellationToken.None, TaskCreationOptions.None, scheduler);
            }
            else
            {
                r = _method.Invoke(_instance, BindingFlags.DoNotWrapExceptions, null, p, null);
            }


            // If the result is a task, await it
            var rt = r as Task;
            if (rt != null)
            {
                await rt;
                r = null;
                // Only Task<T> has a Result to read; a plain Task leaves r null, so nothing is
                // sent before closing.
                if(_method.ReturnType.IsGenericType)
                    r = rt.GetType().GetProperty("Result").GetValue(rt);
            }

            // Text or Json result
            if (r != null)
            {
                if (r is string)
                {
                    // A string result goes out as plain text; any other non-null result goes out
                    // as JSON.
                    ctx.Send((string)r, "text/plain");
                }
                else
                {
                    ctx.SendJson(r);
                }
            }

            // Close response 
            ctx.Close();
        }

        /// <summary>
        /// Returning null means invoke on the current thread; subclasses may override to choose
        /// another scheduler.
        /// </summary>
        protected virtual TaskScheduler ResolveTaskScheduler(RouterContext ctx)
        {
            if (!_runOnMainThread)
                return null;
            return ctx.HttpServer.MainTaskScheduler;
        }

        object ConvertParameter(ParameterInfo p, string value)
        {
            // For int? the target becomes int, so "5" converts to 5 and is boxed into the nullable
            // parameter.
            var targetType = Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType;
            return Convert.ChangeType(value, targetType);
        }
    }
}
