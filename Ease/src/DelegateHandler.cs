using System;
using System.Threading.Tasks;

namespace Ease
{
	// Router handler for wrapping a delegate.  Internal class, used by the Router to support
	// the "Use(delegate { })" syntax
	internal class DelegateHandler : IHttpRouterRequestHandler
	{
		Action<RouterContext> _handler;
		public DelegateHandler(Action<RouterContext> handler)
		{
			_handler = handler;
		}
		
        // Process the request
		public async Task ProcessRequest(RouterContext ctx)
		{
			// Runs synchronously; the awaited completed task only satisfies the async handler
			// signature.
			_handler(ctx);
			await Task.CompletedTask;
		}
	}
}
