using System;
using Topten.GuiKit;

namespace Obvolio
{
    /// <summary>
    /// A vertical gripper, for attaching at the left-hand side of grouped table view headers
    /// to drag the column separators, or at the top of the setlist view to drag the  
    /// setlist and song lists.
    /// </summary>
    public class Gripper : View
    {
        public Gripper()
        {
            Id = "gripper";
            Name = "Gripper";
            ThemeClass = "Gripper";
            Width = 28;
            Height = -1;
        }

        class ThemeData
        {
            public IDrawable Background;
        }

        protected override void OnTouch(Touch touch)
        {
            base.OnTouch(touch);
            // Marks touches as handled so a drag on the gripper is not taken by views behind it.
            touch.Flags |= TouchFlags.HandledByView;
        }

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            Background = GetThemeClass<ThemeData>().Background;
        }
    }
}
