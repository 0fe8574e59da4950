namespace Ease
{
    /// <summary>
    /// Common base of the request and exception handlers a Router holds (Use, Mount).
    /// </summary>
    public interface IHttpRouterHandler
    {
    }
}
