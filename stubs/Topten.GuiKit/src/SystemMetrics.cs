// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>
    /// System settings the toolkit reads; fixed values here since there is no desktop to ask.
    /// </summary>
    public static class SystemMetrics
    {
        /// <summary>Delay before a held key repeats, in seconds.</summary>
        public static double KeyboardAutoRepeatDelay { get; set; } = 0.5;

        /// <summary>Interval between repeats of a held key, in seconds.</summary>
        public static double KeyboardAutoRepeatInterval { get; set; } = 1.0 / 30;

        /// <summary>The font text is drawn with unless a view says otherwise.</summary>
        public static Font DefaultFont { get; set; } = new Font(null, 12, false);
    }
}
