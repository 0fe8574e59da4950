/*
 * Plugin compatibility flags stored as uint; the only flag defined is bit 0.
 */
namespace Obvolio
{
    public enum PluginCompatibilityFlags : uint
    {
        DisableGuiUpscaling = 1,
    }
}
