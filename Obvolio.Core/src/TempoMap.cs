/*
 * Mirrors a native tempo map object. Entry objects wrap a TimeScaleEntry and report edits to their
 * owning TempoMap, and removals from Entries are forwarded to the native item list. Recalculate
 * asks the native side to recompute, then reads back the starting tempo and each entry's tempo. It
 * is skipped while JSON loading is in progress and runs once loading finishes. Bar and beat
 * conversions are delegated to native invokes.
 */
using System;
using System.Linq;
using Topten.JsonKit;

namespace Obvolio.Core
{
    // Holds the entries of the tempo map
	public partial class TempoMap : InteropObject, IJsonLoading, IJsonLoaded
	{
		// Construct
		public TempoMap()
			: base (Interop.Construct(ObjectID.TempoMap, IntPtr.Zero))
		{
			_entries.onItemAdded = OnEntryAdded;
			_entries.onItemRemoved = OnEntryRemoved;
		}

		// The overall starting tempo
		double _startingTempo = 0;
		public double StartingTempo => _startingTempo;

		// All the tempo map entries
		ObservableList<Entry> _entries = new ObservableList<Entry>();
		public ObservableList<Entry> Entries => _entries;

		// Entry
		public class Entry 
		{
			internal TimeScaleEntry _tse;

			public Entry(TempoMap owner, TimeScaleEntry tse)
			{
				Owner = owner;
				_tse= tse;
			}

			public Entry()
			{
			}

			public TempoMap Owner { get; set; }

			/// <summary>
			/// OnChanged runs after each settable property except Tempo. An entry with no Owner,
			/// whether freshly constructed or removed, changes silently.
			/// </summary>
			void OnChanged()
			{
				if (Owner != null)
					Owner.OnEntryChanged(this);
			}

			// The time position of this entry in samples
			[JsonAttribute("timePosition")]
			public long TimePosition
			{
				get {  return _tse.TimePosition; }
				set
				{ 
					_tse.TimePosition = value;
					OnChanged();
				}
			}

			// The beat number in 16ths where this tempo occurs
			[JsonAttribute("beatNumber")]
			public int BeatNumber
			{
				get {  return _tse.BeatNumber; }
				set
				{ 
					_tse.BeatNumber = value;
					OnChanged();
				}
			}


			// New time signature or null to leave it as is
			[JsonAttribute("timeSignature")]
			public TimeSignature? TimeSignature
			{
				// A zero numerator marks "no time signature". The getter maps it to null, and the
				// setter writes 0/0 for null, so setting null and then reading returns null.
				get {  return _tse.TimeSignature.Numerator == 0 ? null : _tse.TimeSignature; }
				set
				{ 
                    if (value == null)
                    {
						_tse.TimeSignature.Numerator = 0;
						_tse.TimeSignature.Denominator = 0;
					}
                    else
                        _tse.TimeSignature = value.Value;

					OnChanged();
				}
			}

			// The tempo in effect from this point on
			public double Tempo
			{
				get { return _tse.Tempo; }
				// Only Recalculate writes Tempo, from the native result, and this setter does not
				// call OnChanged.
				internal set { _tse.Tempo = value; }
			}
		};

		enum InvokeID
		{
			Recalculate,
			GetCalculatedTempo,

			BeatToBar,
			BarToBeat,
		}
        /// <summary>
        /// Between OnJsonLoading and OnJsonLoaded, Recalculate returns early, so one recompute runs
        /// after the whole map is read.
        /// </summary>
        bool _loading = false;
        void IJsonLoading.OnJsonLoading(IJsonReader r)
        {
            _loading = true;
        }

        void IJsonLoaded.OnJsonLoaded(IJsonReader r)
        {
            _loading = false;
            Recalculate();
        }

        void Recalculate()
        {
            if (_loading)
                return;

			Invoke((int)InvokeID.Recalculate);

			// Index -1 requests the starting tempo, and indexes 0 to Count-1 give each entry's
			// tempo. This means _entries must match the native order.
			_startingTempo = GetDouble((int)InvokeID.GetCalculatedTempo, -1);

			for (int i=0; i<_entries.Count; i++)
			{
				_entries[i].Tempo = GetDouble((int)InvokeID.GetCalculatedTempo, i);
			}
        }

        public int BeatToBar(int beat) => (int)Invoke((int)InvokeID.BeatToBar, beat);
        public int BarToBeat(int bar) => (int)Invoke((int)InvokeID.BarToBeat, bar);
    
        /// <summary>
        /// Only the bar lookup truncates, so the fraction is kept. For example, if BarToBeat(3)
        /// returns 8, a beat of 10.5 gives bar 3 and an in-bar beat of 2.5.
        /// </summary>
        public MusicalPosition BeatToMusicalPosition(double beat)
        {
			int barNumber = BeatToBar((int)beat);
			return new MusicalPosition(barNumber, beat - BarToBeat(barNumber));
        }

		/// <summary>
		/// This is the inverse of BeatToMusicalPosition: the bar's start beat plus the offset
		/// within the bar.
		/// </summary>
		public double MusicalPositionToBeat(MusicalPosition pos)
        {
			return BarToBeat(pos.barNumber) +  pos.beat;
        }
		/// <summary>
		/// The native item at the same index is removed before Owner is cleared, so later edits to
		/// the removed entry no longer reach this map.
		/// </summary>
		void OnEntryRemoved(int pos, Entry item)
		{
			RemoveItem(pos);
			item.Owner = null;
		}
	}

}
