// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>How a view is cached when drawn; the stand-in draws every mode directly.</summary>
    public enum RenderMode
    {
        Always,
        Offscreen,
        CacheContent,
        CacheContentAndBackground,
        NonCaching,
        NoCache = NonCaching,
        CachedTexture,
        AutomaticCached,
        Cached,
    }
}
