namespace Obvolio.Core
{
	public partial class TempoMap
	{
		// The native map keeps its own copy of each entry; it is given the entry's values when
		// the entry is added and again whenever they change.
		unsafe void OnEntryAdded(int pos, Entry item)
		{
			item.Owner = this;
			fixed (TimeScaleEntry* p = &item._tse)
			{
				InsertItem(pos, (System.IntPtr)p);
			}
			Recalculate();
		}

		internal unsafe void OnEntryChanged(Entry item)
		{
			int pos = _entries.IndexOf(item);
			if (pos < 0)
				return;
			fixed (TimeScaleEntry* p = &item._tse)
			{
				UpdateItem(pos, (System.IntPtr)p);
			}
			Recalculate();
		}
	}
}
