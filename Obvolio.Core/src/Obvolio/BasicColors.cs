using Topten.GuiKit;

namespace Obvolio
{
    /// <summary>
    /// Names and colours of the BasicColor values, indexed by (int)BasicColor: a background
    /// colour and a foreground colour (the same hue, brighter, for things drawn in that colour).
    /// </summary>
    public static class BasicColors
    {
        public static readonly string[] Names = new string[]
        {
            "None", "Red", "Orange", "Yellow", "Lime", "Green", "Teal", "Cyan",
            "Blue", "Indigo", "Purple", "Magenta", "Pink", "Brown", "White",
        };

        public static readonly Color[] BackgroundColors = new Color[]
        {
            Color.FromRGB(0x505560), // None
            Color.FromRGB(0xC62828), // Red
            Color.FromRGB(0xEF6C00), // Orange
            Color.FromRGB(0xF9D71C), // Yellow
            Color.FromRGB(0x9CCC3C), // Lime
            Color.FromRGB(0x2E7D32), // Green
            Color.FromRGB(0x00897B), // Teal
            Color.FromRGB(0x26C6DA), // Cyan
            Color.FromRGB(0x1E63C8), // Blue
            Color.FromRGB(0x3949AB), // Indigo
            Color.FromRGB(0x7B1FA2), // Purple
            Color.FromRGB(0xD81B90), // Magenta
            Color.FromRGB(0xF48FB1), // Pink
            Color.FromRGB(0x795548), // Brown
            Color.FromRGB(0xF5F5F5), // White
        };

        public static readonly Color[] ForegroundColors = new Color[]
        {
            Color.FromRGB(0xB0B4BC), // None
            Color.FromRGB(0xF44336), // Red
            Color.FromRGB(0xFF9800), // Orange
            Color.FromRGB(0xFFEB3B), // Yellow
            Color.FromRGB(0xCDDC39), // Lime
            Color.FromRGB(0x4CAF50), // Green
            Color.FromRGB(0x26A69A), // Teal
            Color.FromRGB(0x4DD0E1), // Cyan
            Color.FromRGB(0x2196F3), // Blue
            Color.FromRGB(0x5C6BC0), // Indigo
            Color.FromRGB(0xAB47BC), // Purple
            Color.FromRGB(0xEC40A0), // Magenta
            Color.FromRGB(0xF8BBD0), // Pink
            Color.FromRGB(0xA1887F), // Brown
            Color.FromRGB(0xFFFFFF), // White
        };
    }
}
