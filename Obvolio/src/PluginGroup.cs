/*
 * Groupings for listing plugins, from usage-based lists such as last used, favourites and recent
 * to plugin types and folder, tag and vendor views, numbered 0 to 12.
 */
using System.Reflection;

namespace Obvolio
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum PluginGroup
    {
        LastUsed = 0,
        SearchResults = 1,
        Favourites = 2,
        Hidden = 3,
        Recent = 4,
        AllPlugins = 5,
        Instruments = 6,
        Effects = 7,
        Other = 8,
        Presets = 9,
        ByFolder = 10,
        ByTag = 11,
        ByVendor = 12,
    }
}
