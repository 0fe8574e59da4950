/*
 * Shows three fixed songs in a three-column table: the count comes from the static Rows array,
 * each row view is built anew from its strings when requested, and every row is 22 high.
 */
using Obvolio;
using Topten.GuiKit;

namespace ControlsExample
{
    /// <summary>A table of songs: name, key, tempo.</summary>
    class DemoTable : TableViewUngrouped
    {
        static readonly string[][] Rows =
        {
            new[] { "Opening", "E minor", "128" },
            new[] { "Ballad", "D major", "72" },
            new[] { "Closer", "A major", "140" },
        };

        public DemoTable() : base(new[]
        {
            new ColumnHeaders.Column { Title = "Song", Width = 160 },
            new ColumnHeaders.Column { Title = "Key", Width = 100 },
            new ColumnHeaders.Column { Title = "Tempo", Width = 80 },
        })
        {
        }

        public override int GetItemCount() => Rows.Length;

        public override View GetItemView(int row) => new DemoRow(Rows[row]);

        public override Size GetItemSize(int row) => new Size(0, 22);
    }
}
