/*
 * Dispatches a request through an ordered list of handlers, optionally gated by a URL pattern and
 * a mount-point prefix. Handlers run in registration order until the context is closed. While no
 * exception is pending, request handlers run; once one is recorded on the context, only exception
 * handlers run. Every thrown exception is caught into ctx.Exception, and captured context state is
 * restored after each handler. Routers can be built from an object's attributed methods or nested
 * with Mount. Static 404 and error-page helpers complete the chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Ease
{
    public class Router : IHttpRouterRequestHandler
    {
        List<IHttpRouterHandler> _handlers = new List<IHttpRouterHandler>();
        public string UrlPattern;
        public string MountPoint;

        public Router()
        {

        }

        /// <summary>
        /// Public methods, including inherited ones, that carry HttpRouteAttribute each become a
        /// ReflectionHandler.
        /// </summary>
        public Router(object objectInstance)
        {
            bool registered = false;
            foreach (var m in objectInstance.GetType().GetMethods())
            {
                if (m.GetCustomAttributes(typeof(HttpRouteAttribute), false).Any())
                {
                    this.Use(new ReflectionHandler(this, m, objectInstance));
                    registered = true;
                }
            }
            // An object with no routed methods is rejected rather than giving a router that
            // matches nothing.
            if (!registered)
                throw new InvalidOperationException($"Don't know how to register type '{objectInstance.GetType().FullName}' as a HttpRouter handler");
        }

        public async Task ProcessRequest(RouterContext ctx)
        {
            // Check static url pattern
            if (this.UrlPattern != null)
            {
                if (!ctx.MatchUrlPattern(this.UrlPattern))
                    return;
            }

            // Handle mount point
            if (MountPoint != null)
            {
                // With MountPoint "/api/", a request for "/api" redirects to the same URL with a
                // trailing slash.
                if (ctx.Url == MountPoint.Substring(0, MountPoint.Length - 1))
                {
                    ctx.Redirect(ctx.OriginalUrl + "/", true);
                    return;
                }

                // The prefix test ignores case, so "/API/x" also enters a "/api/" mount.
                if (!ctx.Url.StartsWith(MountPoint, StringComparison.InvariantCultureIgnoreCase))
                    return;

                // Keeps the leading slash: "/api/users" becomes "/users". Stripping happens before
                // CaptureState, so each child is reset to the stripped URL.
                ctx.Url = ctx.Url.Substring(MountPoint.Length - 1);
            }

            // Capture status so we can restore it between invocations of each router
            object urlState = ctx.CaptureState();

            // The loop stops as soon as a handler closes the response, for example a
            // ReflectionHandler after writing its result.
            for (int i = 0; i < _handlers.Count && !ctx.Closed; i++)
            {
                // Reset the router back to the original state
                try
                {
                    if (ctx.Exception == null)
                    {
                        var rh = _handlers[i] as IHttpRouterRequestHandler;
                        // Disabled handlers are skipped without being called.
                        if (rh != null && rh.IsEnabled())
                        {
                            await rh.ProcessRequest(ctx);
                        }
                    }
                    else
                    {
                        var eh = _handlers[i] as IHttpRouterExceptionHandler;
                        if (eh != null)
                        {
                            await eh.ProcessException(ctx, ctx.Exception);
                        }
                    }
                }
                catch (Exception x)
                {
                    // A throw from any handler, including an exception handler, replaces the
                    // pending exception seen by the handlers after it.
                    ctx.Exception = x;
                }
                finally
                {
                    // Runs even on failure, so each handler starts from the same captured state
                    // regardless of what the previous one matched.
                    ctx.RestoreState(urlState);
                }
            }
        }

        /// <summary>
        /// Entry point for a raw listener context; wraps it in a RouterContext and runs the normal
        /// pipeline.
        /// </summary>
        public async Task ProcessRequest(Server server, System.Net.HttpListenerContext ctx)
        {
            var hctx = new RouterContext(server, ctx);
            await ProcessRequest(hctx);
        }

        public void Use(IHttpRouterHandler handler)
        {
            _handlers.Add(handler);
        }

        public void Use(Action<RouterContext> handler)
        {
            this.Use(new DelegateHandler(handler));
        }

        public void Use(Action<RouterContext, Exception> handler)
        {
            this.Use(new DelegateExceptionHandler(handler));
        }

        // Mount another router at the specified point of this one
        public void Mount(string urlPrefix, IHttpRouterHandler handler)
        {
            // Both slashes are required because ProcessRequest trims the final character and
            // slices by MountPoint.Length - 1.
            if (!urlPrefix.EndsWith("/"))
                throw new ArgumentException("Mount point url prefix must end with a slash");
            if (!urlPrefix.StartsWith("/"))
                throw new ArgumentException("Mount point url prefix must start with a slash");

            var router = handler as Router;
            // A non-Router handler is wrapped in a new Router so it can carry a MountPoint; a
            // Router passed in has its own MountPoint overwritten.
            if (router == null)
            {
                router = new Router();
                router.Use(handler);
            }

            router.MountPoint = urlPrefix;

            this.Use(router);
        }

        public static void Handle404(RouterContext ctx)
        {
            // Throwing rather than writing sends the 404 through ctx.Exception to the exception
            // handlers registered after it.
            throw new HttpException(404, "Not found");
        }

        public static void HandleException(RouterContext ctx, Exception exception)
        {
            // Work out response code to send
            var httpException = exception as HttpException;
            if (httpException != null)
                ctx.Response.StatusCode = httpException.GetHttpCode();
            else
                ctx.Response.StatusCode = 500;

            // The status description sits on the single HTTP status line, so CR and LF are
            // replaced with spaces.
            ctx.Response.StatusDescription = exception.Message.Replace("\r", " ").Replace("\n", " ");

            // Disposing the StreamWriter flushes the page and also disposes the response output
            // stream.
            using (var w = new System.IO.StreamWriter(ctx.Response.OutputStream))
            {
                w.WriteLine("<h1>{0}</h1>", WebUtility.HtmlEncode(exception.Message));
                w.WriteLine("<pre>{0}</pre>", WebUtility.HtmlEncode(exception.ToString()));
            }

            ctx.Close();
        }
    }
}
