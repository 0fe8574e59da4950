/*
 * Exposes a list of columns and an event raised when their layout changes.
 */
using System;
using System.Collections.Generic;
using Topten.GuiKit;
using static Topten.GuiKit.ColumnHeaders;

namespace Obvolio
{
    public interface IColumnHeaders
    {
        IList<Column> Columns { get; }
        event Action ColumnLayoutChanged;
    }
}
