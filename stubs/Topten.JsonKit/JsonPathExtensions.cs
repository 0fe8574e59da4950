// Replacement for the maker's JSON library (Topten.JsonKit), written from its callers in this tree.
// Tokenizing and writing hand on to Newtonsoft.Json; the object-mapping rules are its own.

using System;
using System.Collections.Generic;

namespace Topten.JsonKit
{
    /// <summary>
    /// Reads values from parsed JSON trees by dotted path.
    /// </summary>
    public static class JsonPathExtensions
    {
        /// <summary>
        /// Walks nested dictionaries by a dotted path ("application.debugFlags") and returns the leaf
        /// converted to T, or defaultValue when any part is missing.
        /// </summary>
        public static T GetPath<T>(this Dictionary<string, object> dict, string path, T defaultValue)
        {
            object node = dict;
            foreach (var part in path.Split('.'))
            {
                if (!(node is IDictionary<string, object> d) || !d.TryGetValue(part, out node) || node == null)
                    return defaultValue;
            }
            if (node is T t)
                return t;
            return (T)new JsonObjectReader().Read(node, typeof(T));
        }
    }
}
