/*
 * Plain data for a coloured timeline position label with caller-attached data.
 */
using Topten.GuiKit;

namespace Obvolio
{
    public class TimelineLabel
    {
        public long Position;
        public string Text;
        public BasicColor Color;
        public object User;
    }
}
