/*
 * Registration shortcuts that wrap a delegate and an HTTP method in an HttpMethodHandler and add
 * it to the router through Use. Each verb-named overload only fixes the method string, and the
 * runOnMainThread flag passes through unchanged.
 */
using System;
using System.Threading.Tasks;

namespace Ease
{
	// Some extension methods to Router that route a request by HTTP method and URL pattern
	// to the appropriate handler

	public static class HttpRouterMethodExtensions
	{
		/// <summary>
		/// Passing null as the method gives a handler that matches any verb, because
		/// HttpMethodHandler skips the method check when it is null.
		/// </summary>
		public static void Use(this Router This, string urlPattern, string method, Action<RouterContext> handler, bool runOnMainThread = false)
        {
			HttpMethodHandler httpMethodHandler = new HttpMethodHandler(urlPattern, method, handler, runOnMainThread);
			// Only the handler object reaches the router here; pattern and method matching happen
			// later, per request, inside HttpMethodHandler.
			This.Use(httpMethodHandler);
        }
		public static void Get(this Router This, string urlPattern, Action<RouterContext> handler, bool runOnMainThread = false)
		{
			Use(This, urlPattern, "GET", handler, runOnMainThread);
		}
		public static void Post(this Router This, string urlPattern, Action<RouterContext> handler, bool runOnMainThread = false)
		{
			Use(This, urlPattern, "POST", handler, runOnMainThread);
		}
		public static void Put(this Router This, string urlPattern, Action<RouterContext> handler, bool runOnMainThread = false)
		{
			Use(This, urlPattern, "PUT", handler, runOnMainThread);
		}
		public static void Delete(this Router This, string urlPattern, Action<RouterContext> handler, bool runOnMainThread = false)
		{
			Use(This, urlPattern, "DELETE", handler, runOnMainThread);
		}

		// Delegated overloads
		public static void Use(this Router This, string urlPattern, string method, Func<RouterContext, Task> handler, bool runOnMainThread = false)
		{
			// Same wrapping as the synchronous Use, but HttpMethodHandler awaits the returned task
			// before closing the context.
			HttpMethodHandler httpMethodHandler = new HttpMethodHandler(urlPattern, method, handler, runOnMainThread);
			This.Use(httpMethodHandler);
		}
		/// <summary>
		/// An async lambda binds to these Func overloads rather than the Action ones, so its
		/// completion is awaited.
		/// </summary>
		public static void Get(this Router This, string urlPattern, Func<RouterContext, Task> handler, bool runOnMainThread = false)
		{
			Use(This, urlPattern, "GET", handler, runOnMainThread);
		}
		public static void Post(this Router This, string urlPattern, Func<RouterContext, Task> handler, bool runOnMainThread = false)
		{
			Use(This, urlPattern, "POST", handler, runOnMainThread);
		}
		public static void Put(this Router This, string urlPattern, Func<RouterContext, Task> handler, bool runOnMainThread = false)
		{
			Use(This, urlPattern, "PUT", handler, runOnMainThread);
		}
		public static void Delete(this Router This, string urlPattern, Func<RouterContext, Task> handler, bool runOnMainThread = false)
		{
			Use(This, urlPattern, "DELETE", handler, runOnMainThread);
		}
	}
}
