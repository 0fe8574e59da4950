/*
 * Wraps an engine mixer channel holding an ordered list of entries. Each entry added to Entries is
 * given this channel as owner and is then inserted into the engine at the same position. Removals
 * and moves are mirrored by position. When the channel has an owning mixer, control levels are
 * computed from that mixer's gain, pan and fade.
 */
using System;
using System.Linq;
using Obvolio.Utils;

namespace Obvolio.Core
{
    /// <summary>
    /// Represents a IAudioMixerChannel in the engine
    /// </summary>
	public class AudioMixerChannel : InteropObject
	{
        enum InvokeID
        {
            SetResolvePendingGain,
        }

        public AudioMixerChannel() : base(Interop.Construct(ObjectID.AudioMixerChannel, IntPtr.Zero))
        {
            _entries.onItemAdded = (pos, item) =>
            {
                item.Owner = this;
                // The level is computed before InsertItem, so an entry joins the engine with its
                // level already sent. An entry added to an unowned channel keeps its current level
                // until UpdateControlLevels runs with an owner.
                if (_owner !=null)
                    item.UpdateControlLevel(_owner);
                InsertItem(pos, item.Handle);
            };

            _entries.onItemRemoved = (pos, item) =>
            {
                item.Owner = null;
                RemoveItem(pos);
            };

            _entries.onItemMoved = (from, to) => MoveItem(from, to);
        }

        /// <summary>
        /// Does nothing while Owner is null. Otherwise it recomputes every entry against the owning
        /// mixer.
        /// </summary>
        public void UpdateControlLevels()
        {
            if (_owner != null)
            {
                for (int i = 0; i < _entries.Count; i++)
                    _entries[i].UpdateControlLevel(_owner);
            }
        }

        ObservableList<AudioMixerEntry> _entries = new ObservableList<AudioMixerEntry>();
        public ObservableList<AudioMixerEntry> Entries
        {
            get => _entries;
        }

        AudioMixer _owner;
        public AudioMixer Owner
        {
            get => _owner;
            // Only stores the reference; entry levels are not recomputed here.
            set
            {
                _owner = value;
            }
        }

        bool _resolvePendingGain;
        /// <summary>
        /// Allows fine tuning of the attenuation curve at bottom of fader
        /// </summary>
        public bool ResolvePendingGain
        {
            get => _resolvePendingGain;
            set
            {
                _resolvePendingGain = value;
                Invoke((int)InvokeID.SetResolvePendingGain, value);
            }
        }

		public override void Dump(IndentedWriter w)
		{
			w.WriteLine("AudioMixerChannel: {0}, resolve pending gain:{1}", DebugName, ResolvePendingGain);

			w.Indent++;
			foreach (var x in _entries)
			{
				x.Dump(w);
			}
			w.Indent--;
		}
	}
}
