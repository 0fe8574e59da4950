/*
 * Dispatches REST requests and socket messages to methods of a derived class that carry HttpRoute
 * and optional method attributes. Init builds the route table by reflection. FindHandler matches
 * each request, and MapParameters fills the arguments from URL captures and the parsed body. The
 * method is then invoked on the UI task scheduler. REST calls, and socket calls on an endpoint
 * that isn't open, are wrapped in OnPreRest/OnPostRest. A socket OPEN allocates an epid and runs
 * OnOpen, keeping the endpoint open until CLOSE or socket loss calls OnClose.
 */
using System;
using System.Net;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Topten.GuiKit;
using Ease;
using System.Text;
using System.Threading.Tasks;
using System.Reflection;
using System.Web;
using Topten.JsonKit;

namespace Obvolio.Network
{
    public class EndPointHandler
    {
        SocketConnection _socketConnection;
        UrlMatch _urlMatch;
        /// <summary>
        /// Must run before any request: it stores the connection and mount-URL match used by
        /// MapParameters and FireEvent, builds the route table, and captures the scheduler used by
        /// RunOnUIThread.
        /// </summary>
        internal virtual void Init(SocketConnection socketConnection, UrlMatch urlMatch)
        {
            _socketConnection = socketConnection;
            _urlMatch = urlMatch;
            InitHandlerMap();
            _ts = ObvolioApp.Instance.NetworkServer.UITaskScheduler;
        }

        TaskScheduler _ts;

        /// <summary>
        /// Queues the work on the captured UI scheduler and completes with its result or exception,
        /// so handlers and lifecycle hooks run where that scheduler runs work rather than on the
        /// caller's thread.
        /// </summary>
        Task<object> RunOnUIThread(Func<object> func)
        {
            return Task.Factory.StartNew<object>(func, System.Threading.CancellationToken.None, TaskCreationOptions.None, _ts);
        }

        Task RunOnUIThread(Action action)
        {
            return Task.Factory.StartNew(action, System.Threading.CancellationToken.None, TaskCreationOptions.None, _ts);
        }

        /// <summary>
        /// One route-table entry: the method name to match, the URL pattern, and the reflected
        /// method to invoke.
        /// </summary>
        class HandlerInfo
        {
            public string httpMethod;
            public string urlPattern;
            public MethodInfo methodInfo;
        }

        /// <summary>
        /// Resolves each parameter by name from four sources in turn. First come the request's URL
        /// captures (um), then the captures of the URL this handler was mounted at (_urlMatch),
        /// then the body dictionary. A parameter whose type can hold a Dictionary&lt;string,
        /// object&gt; (other than object) receives the whole body. Anything still unresolved takes
        /// its declared default, then null for reference or Nullable types, else a 400
        /// HttpException. Returns null when no handler was found.
        /// </summary>
        object[] MapParameters(HandlerInfo hi, UrlMatch um, Dictionary<string, object> data)
        {
            if (hi == null)
                return null;

            // Build parameter list
            var methodParameters = hi.methodInfo.GetParameters();
            var parameters = new object[methodParameters.Length];
            for (int i = 0; i < methodParameters.Length; i++)
            {
                var methodParam = methodParameters[i];

                if (um.Parameters.Contains(methodParam.Name))
                {
                    parameters[i] = ConvertParameter(methodParam, um.Parameters.Get<string>(methodParam.Name));
                }
                else if (_urlMatch.Parameters.Contains(methodParam.Name))
                {
                    parameters[i] = ConvertParameter(methodParam, _urlMatch.Parameters.Get<string>(methodParam.Name));
                }
                else
                {
                    if (data != null)
                    {
                        if (data.ContainsKey(methodParam.Name))
                        {
                            if (methodParam.ParameterType == typeof(object))
                            {
                                parameters[i] = data[methodParam.Name];
                            }
                            else if (methodParam.ParameterType.IsEnum)
                            {
                                // Enum values in the body must be strings and are parsed ignoring
                                // case, so "off" matches a member named Off.
                                parameters[i] = Enum.Parse(methodParam.ParameterType, (string)data[methodParam.Name], true);
                            }
                            else
                            {
                                // Other types go through Convert.ChangeType, so a convertible body
                                // value such as a number can fill an int parameter.
                                parameters[i] = Convert.ChangeType(data[methodParam.Name], methodParam.ParameterType);
                            }
                            continue;
                        }
                        else if (methodParam.ParameterType != typeof(object) && methodParam.ParameterType.IsAssignableFrom(typeof(Dictionary<string, object>)))
                        {
                            parameters[i] = data;
                            continue;
                        }
                    }

                    if (methodParam.HasDefaultValue)
                    {
                        parameters[i] = methodParam.DefaultValue;
                    }
                    else
                    {
                        if (methodParam.ParameterType.IsClass || Nullable.GetUnderlyingType(methodParam.ParameterType) != null)
                        {
                            parameters[i] = null;
                        }
                        else
                        {
                            throw new HttpException(400, "Invalid request: can't resolve '" + methodParam.Name + "' parameter for '" + hi.methodInfo.Name + "' on '" + hi.methodInfo.DeclaringType.FullName);
                        }
                    }
                }
            }
            return parameters;
        }

        /// <summary>
        /// Handles one HTTP request. An empty url means the root route and a missing handler is a
        /// 404. A POST body is parsed into a dictionary. The handler runs on the UI scheduler
        /// between OnPreRest and OnPostRest, and its return value is written as UTF-8 JSON.
        /// </summary>
        public virtual async Task ProcessRestRequest(Server server, HttpListenerContext ctx, string url)
        {
            // Normalize the url
            if (string.IsNullOrEmpty(url))
                url = "/";

            // Find a suitable handler
            UrlMatch um;
            HandlerInfo hi = FindHandler(ctx.Request.HttpMethod, url, out um);
            if (hi == null)
            {
                throw new HttpException(404, "No '" + ctx.Request.HttpMethod + "' handler for '" + url + "'");
            }

            // Parse post body
            Dictionary<string, object> data = null;
            if (ctx.Request.HttpMethod.ToLowerInvariant() == "post" && ctx.Request.HasEntityBody)
            {
                // Only the media type before any ';' is compared, so "application/json;
                // charset=utf-8" counts as JSON; the body is read with the request's declared
                // encoding.
                var contentTypes = ctx.Request.ContentType.Split(';').Select(x => x.Trim()).ToArray();
                if (contentTypes[0] == "application/json" || contentTypes[0] == "text/json")
                {
                    using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding))
                    {
                        string str = await reader.ReadToEndAsync();
                        data = Json.Parse<Dictionary<string, object>>(str);
                    }
                }
                else if (contentTypes[0] == "application/x-www-form-urlencoded")
                {
                    using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding))
                    {
                        string str = await reader.ReadToEndAsync();
                        data = new Dictionary<string, object>();
                        // Form fields become string values keyed by name; for a repeated key the
                        // NameValueCollection indexer joins the values with commas.
                        var q = HttpUtility.ParseQueryString(str);
                        foreach (var k in q.AllKeys)
                        {
                            data[k] = q[k];
                        }
                    }
                }
                else
                {
                    // Any other content type on a POST with a body is rejected; bodies on other
                    // methods are never read.
                    throw new HttpException(400, "Bad request: unsupported Content-Type: '" + ctx.Request.ContentType + "'");
                }
            }

            // Build parameter list
            var parameters = MapParameters(hi, um, data);

            // Invoke
            var outParms = await RunOnUIThread(() =>
            {
                // OnPostRest sits in finally, so it follows OnPreRest even when the handler
                // throws; exceptions from Invoke arrive wrapped in TargetInvocationException.
                OnPreRest();
                try
                {
                    // Call handler
                    return hi.methodInfo.Invoke(this, parameters);
                }
                finally
                {
                    OnPostRest();
                }
            });

            // The wildcard CORS header lets browser pages from any origin read the response.
            ctx.Response.AddHeader("Access-Control-Allow-Origin", "*");
            ctx.Response.StatusCode = 200;
            // A null result, which is also what Invoke returns for void handlers, gives an empty
            // 200 response.
            if (outParms != null)
            {
                byte[] buf = Encoding.UTF8.GetBytes(Json.Format(outParms));
                ctx.Response.ContentEncoding = Encoding.UTF8;
                ctx.Response.ContentType = "text/json";
                ctx.Response.ContentLength64 = buf.Length;
                await ctx.Response.OutputStream.WriteAsync(buf, 0, buf.Length);
            }
            else
            {
                ctx.Response.ContentLength64 = 0;
            }
            ctx.Response.Close();
        }

        /// <summary>
        /// Handles one socket message and returns the value to send back. CLOSE runs OnClose and
        /// detaches. OPEN allocates an epid and runs OnOpen plus any GET or OPEN handler for the
        /// path. Other methods need a matching handler and return its result.
        /// </summary>
        public virtual async Task<object> ProcessSocketMessage(IncomingMessage message)
        {
            // Normalize url
            if (string.IsNullOrEmpty(message.ep))
                message.ep = "/";

            // Handle close
            if (message.method == "CLOSE")
            {
                await RunOnUIThread(() =>
                {
                    OnClose();
                });

                // Clearing epid and the connection after OnClose makes later FireEvent calls throw
                // and IsSocketConnection return false.
                epid = 0;
                _socketConnection = null;
                return null;
            }

            // Find a suitable handler
            UrlMatch um;
            // For OPEN a missing handler is allowed, so an endpoint can be opened just to receive
            // its events.
            HandlerInfo hi = FindHandler(message.method, message.ep, out um);

            // Map parameters
            var parameters = MapParameters(hi, um, message.data);

            if (message.method == "OPEN")
            {
                // Allocate an epid for this endpoint
                epid = _socketConnection.AllocateEPID();

                // Handle open
                return await RunOnUIThread(() =>
                {
                    object result = null;
                    // OnOpen runs before the handler; if the handler throws, OnClose is called to
                    // undo it before the exception propagates.
                    OnOpen();
                    try
                    {
                        if (hi != null)
                        {
                            result = hi.methodInfo.Invoke(this, parameters);
                        }
                    }
                    catch
                    {
                        OnClose();
                        throw;
                    }

                    return result;
                });
            }
            else
            {
                if (hi == null)
                {
                    throw new HttpException(404, "No '" + message.method + "' handler for '" + message.ep + "'");
                }

                // Invoke handler; a call on an endpoint that isn't open is a one-shot call, set up
                // like a REST call
                return await RunOnUIThread(() =>
                {
                    // A nonzero epid means the endpoint is open, so the per-call
                    // OnPreRest/OnPostRest hooks that a one-shot call gets are skipped.
                    if (epid == 0)
                        OnPreRest();
                    try
                    {
                        return hi.methodInfo.Invoke(this, parameters);
                    }
                    finally
                    {
                        if (epid == 0)
                            OnPostRest();
                    }
                });
            }
        }

        // Lookup a URL to find a matching handler
        HandlerInfo FindHandler(string httpMethod, string url, out UrlMatch um)
        {
            // Find a suitable handler
            foreach (var kv in _handlerMap)
            {
                // Entries are tried in list order and the first whose method and pattern both
                // match wins. Method names compare case-sensitively, and a GET route also answers
                // OPEN.
                if (kv.httpMethod == httpMethod || (kv.httpMethod == "GET" && httpMethod == "OPEN"))
                {
                    um = UrlPattern.MatchUrlPattern(kv.urlPattern, url);
                    if (um != null)
                    {
                        return kv;
                    }
                }
            }

            um = null;
            return null;
        }

        // Import
        protected bool IsSocketConnection 
        {
            get
            {
                // True only while opened over a socket; a one-shot socket call has a connection
                // but epid 0.
                return _socketConnection != null && epid != 0;
            }
        }

        /// <summary>
        /// Pushes an unsolicited {epid, eventName, data} message over the socket, tagged with this
        /// endpoint's epid; throws unless the endpoint is open on a socket.
        /// </summary>
        protected void FireEvent(string eventName, object data)
        {
            if (epid == 0)
                throw new InvalidOperationException("Can't fire event on non-open endpoint");

            if (_socketConnection == null)
                throw new InvalidOperationException("Can't fire event on non-socket connection");

            var obj = new
            {
                epid = epid,
                eventName = eventName,
                data = data
            };
            _socketConnection.SendJson(obj);
        }

        /// <summary>
        /// Runs OnClose on the UI scheduler when the socket goes away; unlike CLOSE it leaves epid
        /// and the connection as they are.
        /// </summary>
        public Task OnSocketClosed()
        {
            return RunOnUIThread(() =>
            {
                OnClose();
            });
        }

        /// <summary>
        /// Lifecycle and REST hooks for derived handlers; every call from this class goes through
        /// RunOnUIThread.
        /// </summary>
        public virtual void OnOpen()
        {
        }

        public virtual void OnClose()
        {
        }

        protected virtual void OnPreRest()
        {
        }

        protected virtual void OnPostRest()
        {
        }

        List<HandlerInfo> _handlerMap;

        // Build a map of http signature -> endpoint handlers
        void InitHandlerMap()
        {
            // Built once per instance; a repeated Init keeps the existing table.
            if (_handlerMap != null)
                return;

            _handlerMap = new List<HandlerInfo>();

            var t = this.GetType();
            // Walks from the concrete type up to, but not including, EndPointHandler, so routes on
            // intermediate base classes are collected too; the most derived type's methods are
            // added first, which FindHandler then prefers.
            while (t != typeof(EndPointHandler))
            {
                var methods = t.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                foreach (var m in methods)
                {
                    var routeInfo = m.GetCustomAttribute<HttpRouteAttribute>();
                    if (routeInfo == null)
                        continue;

                    var subMethod = m.GetCustomAttribute<HttpMethodAttribute>();
                    // A route with no HttpMethod attribute is registered as GET.
                    string subMethodStr = subMethod == null ? "GET" : subMethod.Method;

                    _handlerMap.Add(new HandlerInfo()
                    {
                        httpMethod = subMethodStr,
                        urlPattern = routeInfo.Route,
                        methodInfo = m,
                    });
                }

                t = t.BaseType;
            }
        }

        /// <summary>
        /// URL captures are strings; Convert.ChangeType turns "42" into 42 for an int parameter and
        /// throws FormatException for text that can't be parsed.
        /// </summary>
        private static object ConvertParameter(ParameterInfo p, string value)
        {
            return Convert.ChangeType(value, p.ParameterType);
        }

        /// <summary>
        /// Endpoint id: 0 while not open, set by AllocateEPID on OPEN and reset on CLOSE; its zero
        /// test selects REST-style wrapping and gates FireEvent.
        /// </summary>
        public int epid;
    }
}
