/*
 * Adds to the router handler contract an asynchronous method that takes a request context and an
 * exception.
 */
using System;
using System.Threading.Tasks;

namespace Ease
{
    public interface IHttpRouterExceptionHandler : IHttpRouterHandler
    {
        Task ProcessException(RouterContext ctx, Exception exception);
    }
}
