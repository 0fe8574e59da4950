// Replacement for the maker's JSON library (Topten.JsonKit), written from its callers in this tree.
// Tokenizing and writing hand on to Newtonsoft.Json; the object-mapping rules are its own.

namespace Topten.JsonKit
{
    /// <summary>
    /// Called on an object before any of its keys are applied.
    /// </summary>
    public interface IJsonLoading
    {
        void OnJsonLoading(IJsonReader r);
    }
}
