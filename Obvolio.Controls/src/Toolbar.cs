/*
 * A 28-unit-tall horizontal layout styled as a toolbar. After the base handling of each geometry
 * change, whatever the flags, it calls BoundsChanged.
 */
using System;
using Topten.GuiKit;

namespace Obvolio
{
    public class Toolbar : LinearLayout
    {
        public Action BoundsChanged;

        public Toolbar()
            : base(Orientation.Horizontal)
        {
            ThemeClass = "Toolbar";
            Width = -1;
            Height = 28;
            Padding = new EdgeInsets(3, 0, 3, 0);
        }

        protected override void OnGeometryChanged(GeometryFlag flags)
        {
            base.OnGeometryChanged(flags);

            if (BoundsChanged != null)
                BoundsChanged();
        }
    }
}
