/*
 * Contract for request-processing handlers; each counts as enabled unless it overrides IsEnabled.
 */
using System.Threading.Tasks;

namespace Ease
{
    public interface IHttpRouterRequestHandler : IHttpRouterHandler
    {
        Task ProcessRequest(RouterContext ctx);
        bool IsEnabled()
        {
            return true;
        }
    }
}
