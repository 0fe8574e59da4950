/*
 * Lists the kinds of slider: a custom kind, plus gain, tempo, percent, pan and fade.
 */
using Topten.GuiKit;
using Topten.GuiKit.Primitives;
using Topten.GuiKit.Utils;
using Topten.GuiKit.Widgets;

namespace Obvolio
{
    public enum SliderKind
    {
        Custom, 
        Gain, 
        Tempo, 
        Percent, 
        Pan, 
        Fade,
    }
}
