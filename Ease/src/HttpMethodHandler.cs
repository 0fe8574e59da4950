/*
 * Wraps a synchronous or asynchronous route delegate as a request handler. It runs the delegate
 * only when no exception is recorded on the context, the HTTP method matches case-insensitively
 * and the URL pattern consumes the whole URL. It can run the call on the server's main task
 * scheduler and closes the context once the delegate finishes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ease
{
	// A request handler that invokes a handler prefixed by the HTTP method
	internal class HttpMethodHandler : IHttpRouterRequestHandler
	{
		string _urlPattern;
		string _httpMethod;
		Action<RouterContext> _handler;
		Func<RouterContext, Task> _asyncHandler;
		public bool _runOnMainThread;

		public HttpMethodHandler(string urlPattern, string httpMethod, Action<RouterContext> handler, bool runOnMainThread = false)
		{
			_urlPattern = urlPattern;
			_httpMethod = httpMethod;
			_handler = handler;
			_runOnMainThread = runOnMainThread;
		}

		public HttpMethodHandler(string urlPattern, string httpMethod, Func<RouterContext, Task> handler, bool runOnMainThread = false)
		{
			_urlPattern = urlPattern;
			_httpMethod = httpMethod;
			_asyncHandler = handler;
			_runOnMainThread = runOnMainThread;
		}

		public async Task ProcessRequest(RouterContext ctx)
		{
			if (ctx.Exception != null)
				return;

			// A null method skips this check, so the handler accepts every verb.
			if (_httpMethod != null)
			{
				if (string.Compare(_httpMethod, ctx.Request.HttpMethod, true) != 0)
					return;
			}

			if (!ctx.MatchUrlPattern(_urlPattern))
				return;

			// A pattern that matches only a prefix of the URL leaves the request for later
			// handlers.
			if (!ctx.IsUrlFullyConsumed)
				return;


			if (_runOnMainThread)
			{
				_ = ctx.HttpServer.MainTaskScheduler;
			}

			if (_handler != null)
			{
				if (_runOnMainThread)
				{
					// Invoke the handler on the main thread
					await Task.Factory.StartNew(() =>
						{
							_handler(ctx);
						},
						new CancellationToken(),
						TaskCreationOptions.None,
						ctx.HttpServer.MainTaskScheduler);
				}
				else
				{
					_handler(ctx);
				}
			}
			else
			{
				if (_runOnMainThread)
				{
					// Invoke the handler on the main thread
					await Task.Factory.StartNew(async () =>
						{
							await _asyncHandler(ctx);
						},
						new CancellationToken(),
						TaskCreationOptions.None,
						ctx.HttpServer.MainTaskScheduler).Unwrap();
				}
				else
				{
					await _asyncHandler(ctx);
				}
			}

			ctx.Close();
		}
	}
}
