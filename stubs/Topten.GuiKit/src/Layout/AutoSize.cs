// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>Special Width/Height values.</summary>
    public static class AutoSize
    {
        /// <summary>Fill the parent.</summary>
        public const double Fill = -1;

        /// <summary>Size to content.</summary>
        public const double WrapContent = -2;
    }
}
