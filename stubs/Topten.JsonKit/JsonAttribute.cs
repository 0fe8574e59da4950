// Replacement for the maker's JSON library (Topten.JsonKit), written from its callers in this tree.
// Tokenizing and writing hand on to Newtonsoft.Json; the object-mapping rules are its own.

using System;

namespace Topten.JsonKit
{
    /// <summary>
    /// Marks a field or property (public or not) to be read and written under a key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = true)]
    public class JsonAttribute : Attribute
    {
        public JsonAttribute()
        {
        }

        public JsonAttribute(string key)
        {
            Name = key;
        }

        /// <summary>The key; null uses the member name as written.</summary>
        public string Name { get; set; }

        /// <summary>When the member already holds an object, load into it and never call the setter.</summary>
        public bool KeepInstance { get; set; }

        /// <summary>Read when present, never written.</summary>
        public bool Deprecated { get; set; }

        /// <summary>Not written when the value is null.</summary>
        public bool ExcludeIfNull { get; set; }

        /// <summary>Not written when the value equals this constant (converted to the member type).</summary>
        public object ExcludeIfEquals { get; set; }
    }
}
