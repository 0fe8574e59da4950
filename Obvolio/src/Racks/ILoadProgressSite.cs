/*
 * Load callbacks for start, finish and continuation, each given the current ILoadProgress;
 * OnContinueLoad returns a bool.
 */
namespace Obvolio.Racks
{
    public interface ILoadProgressSite
    {
        void OnStartLoad(ILoadProgress progress);

        void OnFinishLoad(ILoadProgress progress);

        bool OnContinueLoad(ILoadProgress progress);
    }
}
