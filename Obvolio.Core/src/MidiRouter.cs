/*
 * Presents a routing node whose ordered list of entries, MIDI input and monitor output are
 * mirrored onto a handle created at construction. Adding, removing or moving entries in Entries is
 * echoed to the node through list callbacks, so the managed list and the node keep the same order.
 * Assigning MidiSource detaches the previous source before passing on the new source's handle, and
 * ReadActivity keeps one reading per animation tick.
 */
using System;
using System.Text;

namespace Obvolio.Core
{
    public class MidiRouter : ExecutionNode
    {
        // Constructor
        public MidiRouter() : base(Interop.Construct(ObjectID.MidiRouter))
        {
            // Owner is set before InsertItem, and each callback reuses the list position, so entry
            // index N in Entries is index N in the node.
            _entries.onItemAdded = (pos, item) =>
            {
                item.Owner = this;
                InsertItem(pos, item.Handle);
            };
            _entries.onItemRemoved = (pos, item) =>
            {
                item.Owner = null;
                RemoveItem(pos);
            };
            _entries.onItemMoved = (from, to) => MoveItem(from, to);
        }

        private enum InvokeID
        {
            SetMidiSource = 0,
            ReadActivity = 1,
            GetMonitorSource = 2,
        }

        // Route Collection
        private ObservableList<MidiRouterEntry> _entries = new ObservableList<MidiRouterEntry>();
        public ObservableList<MidiRouterEntry> Entries
        {
            get { return _entries; }
        }

        // MIDI Source
        private IMidiSource _midiSource;
        public IMidiSource MidiSource
        {
            get { return _midiSource; }
            set
            {
                // The old source forgets this router first; assigning the same source again still
                // clears and then sets its target.
                if (_midiSource != null)
                    _midiSource.ClearTarget();
                _midiSource = value;
                // A null source is passed as IntPtr.Zero; otherwise the source records this router
                // and supplies the handle that is passed.
                Invoke((int)InvokeID.SetMidiSource, (_midiSource == null) ? IntPtr.Zero : _midiSource.SetTarget(this));
            }
        }

        // Monitor source
        private MidiSource _monitorSource;
        public MidiSource MonitorSource
        {
            get
            {
                // Created on the first read around the handle that GetMonitorSource returns; later
                // reads return the same wrapper.
                if (_monitorSource == null)
                {
                    _monitorSource = new MidiSource(this, Invoke((int)InvokeID.GetMonitorSource));
                }
                return _monitorSource;
            }
        }

        // Activity monitoring
        private uint _lastTickId;
        private MidiActivityLevel _lastActivity;
        public MidiActivityLevel ReadActivity()
        {
            // Several reads within one AnimationTime value make only one Invoke; since _lastTickId
            // starts at 0, a read while AnimationTime is 0 returns the default level without
            // calling.
            if (_lastTickId != CoreEngine.AnimationTime)
            {
                _lastActivity = (MidiActivityLevel)(int)Invoke((int)InvokeID.ReadActivity);
                _lastTickId = CoreEngine.AnimationTime;
            }
            return _lastActivity;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("Midi Router: {0} entries\n", Entries.Count);
            foreach (var entry in Entries)
            {
                builder.AppendLine(entry.ToString());
            }
            builder.AppendLine("------");
            return builder.ToString();
        }
    }
}
