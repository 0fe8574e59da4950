// Replacement for the maker's JSON library (Topten.JsonKit), written from its callers in this tree.
// Tokenizing and writing hand on to Newtonsoft.Json; the object-mapping rules are its own.

namespace Topten.JsonKit
{
    /// <summary>
    /// Called on an object after all of its keys are applied.
    /// </summary>
    public interface IJsonLoaded
    {
        void OnJsonLoaded(IJsonReader r);
    }
}
