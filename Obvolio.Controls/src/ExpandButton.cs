/*
 * A button that uses an assigned Click handler when there is one. Otherwise it asks the nearest
 * enclosing TableViewGrouped to toggle the expanded state of the item holding this button.
 */
using Topten.GuiKit;

namespace Obvolio
{
    /// <summary>
    /// Simple button for taking the place of the expand grab corner in grouped table view headers
    /// </summary>
    public class ExpandButton : Button
    {
        public ExpandButton() : base("")
        {
            Id = "buttonExpand";
            Name = "Expand/Collapse Button";
            Width = 22;
            TakesFocus = false;
            TooltipInfo = new ObvolioTooltipInfo(
                    Translation.T("Expand/Collapse (Ctrl+Left/Right)"),
                    Translation.T("Shows or hides the contents of this panel."));
            ThemeClass = "ExpandButton";
        }

        public override void OnClick()
        {
            if (Click != null)
            {
                base.OnClick();
            }
            else
            {
                var owner = SuperviewOfType<TableViewGrouped>();
                // Outside a TableViewGrouped, a click with no handler does nothing.
                if (owner == null)
                    return;
                owner.ToggleExpandItem(this);
            }
        }
    }
}
