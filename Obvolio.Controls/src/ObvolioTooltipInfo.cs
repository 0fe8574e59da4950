/*
 * Resolves tooltips according to the static Mode shared by every instance. In Values mode, only
 * tooltips whose description contains "${value}" are shown, reduced to the title followed by ":
 * ${value}", or to the description when there is no title. All other tooltips are hidden by
 * returning null. Any other mode uses the normal resolution.
 */
using System;
using Topten.GuiKit;

namespace Obvolio
{
    public class ObvolioTooltipInfo : TooltipInfo
    {
        public static TooltipsMode Mode;

        public ObvolioTooltipInfo(string title, string description) : base(title, description)
        {
        }

        public override TooltipInfo Resolve(View view)
        {
            if (Mode == TooltipsMode.Values)
            {
                if (Description.IndexOf("${value}") >= 0)
                    return new TooltipInfo(null, Title == null ? Description : Title + ": ${value}").Resolve(view);
                return null;
            }
            else
                return base.Resolve(view);
        }
    }
}
