// Replacement for the maker's JSON library (Topten.JsonKit), written from its callers in this tree.
// Tokenizing and writing hand on to Newtonsoft.Json; the object-mapping rules are its own.

using System;

namespace Topten.JsonKit
{
    [Flags]
    public enum JsonOptions
    {
        None = 0,

        /// <summary>WriteFileAtomic keeps the previous file when Json.SavePreviousVersions is set.</summary>
        AutoSavePreviousVersion = 1,
    }
}
