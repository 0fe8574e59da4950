// Replacement for the maker's JSON library (Topten.JsonKit), written from its callers in this tree.
// Tokenizing and writing hand on to Newtonsoft.Json; the object-mapping rules are its own.

namespace Topten.JsonKit
{
    /// <summary>
    /// The writer handed to IJsonWriting.OnJsonWriting.
    /// </summary>
    public interface IJsonWriter
    {
        void WriteKey(string key);
        void WriteStringLiteral(string str);
        void WriteValue(object value);
    }
}
