using System;
using System.Threading.Tasks;

namespace Ease
{
	// Router handler for wrapping a delegate.  Internal class, used by the Router to support
	// the "Use(delegate { })" syntax
	internal class DelegateExceptionHandler : IHttpRouterExceptionHandler
	{
		Action<RouterContext, Exception> _handler;
		public DelegateExceptionHandler(Action<RouterContext, Exception> handler)
		{
			_handler = handler;
		}
		
        // Process the request
		public async Task ProcessException(RouterContext ctx, Exception exception)
		{
			// The delegate runs synchronously, so any exception it throws propagates to the caller
			// rather than being captured in the returned task.
			_handler(ctx, exception);
			await Task.CompletedTask;
		}
	}
}
