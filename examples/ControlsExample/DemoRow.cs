using Obvolio;
using Topten.GuiKit;

namespace ControlsExample
{
    /// <summary>A table row of text cells, one per column.</summary>
    class DemoRow : TableRow
    {
        public DemoRow(string[] cells) : base("TableRow")
        {
            foreach (var c in cells)
                SubViews.Add(new TextView(c));
        }

        public override string OnGetClassName() => "DemoRow";
    }
}
