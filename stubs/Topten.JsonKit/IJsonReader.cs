// Replacement for the maker's JSON library (Topten.JsonKit), written from its callers in this tree.
// Tokenizing and writing hand on to Newtonsoft.Json; the object-mapping rules are its own.

using System;

namespace Topten.JsonKit
{
    /// <summary>
    /// The reader handed to type factories and load hooks.
    /// </summary>
    public interface IJsonReader
    {
        /// <summary>
        /// Reads the current value as a literal (string, bool, long, ulong, double or null), consumes it
        /// and returns what the converter makes of it.
        /// </summary>
        object ReadLiteral(Func<object, object> converter);
    }
}
