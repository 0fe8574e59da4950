/*
 * Generic callback through which a state of type T is handed over for disposal.
 */
namespace Obvolio.Racks
{
    public interface IStateManagerSiteWithDispose<T>
    {
        void DisposeState(T state);
    }
}
