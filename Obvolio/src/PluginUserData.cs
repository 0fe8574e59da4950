/*
 * Per-user plugin data that JsonKit maps to the named JSON keys: two string lists, a
 * string-to-string tag map and a string-to-uint flag map, all starting empty.
 */
using System.Collections.Generic;
using Topten.JsonKit;

namespace Obvolio
{
    public class PluginUserData
    {
        [Json("favourites")] public List<string> Favourites = new List<string>();
        [Json("hiddenPlugins")] public List<string> Hiddens = new List<string>();
        [Json("tags")] public Dictionary<string, string> Tags = new Dictionary<string, string>();
        [Json("flags")] public Dictionary<string, uint> Flags = new Dictionary<string, uint>();
    }
}
