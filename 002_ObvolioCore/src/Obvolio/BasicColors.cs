using Topten.GuiKit;

namespace Obvolio
{
    /// <summary>
    /// Names and colours of the BasicColor values, indexed by (int)BasicColor: a background
    /// colour and a text colour readable on it.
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
            Color.White,   // None
            Color.White,   // Red
            Color.Black,   // Orange
            Color.Black,   // Yellow
            Color.Black,   // Lime
            Color.White,   // Green
            Color.White,   // Teal
            Color.Black,   // Cyan
            Color.White,   // Blue
            Color.White,   // Indigo
            Color.White,   // Purple
            Color.White,   // Magenta
            Color.Black,   // Pink
            Color.White,   // Brown
            Color.Black,   // White
        };
    }
}
