/*
 * Read-only load counters for racks, objects and plugins, each as a total and an opened count,
 * plus the current plugin and its index.
 */
namespace Obvolio.Racks
{
    public interface ILoadProgress
    {
        int TotalRacks { get; }

        int TotalObjects { get; }

        int TotalPlugins { get; }

        int OpenedRacks { get; }

        int OpenedObjects { get; }

        int OpenedPlugins { get; }

        Plugin CurrentPlugin { get; }

        int CurrentPluginIndex { get; }
    }
}
