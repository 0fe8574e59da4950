/*
 * Wraps a native recorder node whose Inputs list of MidiRecorderHook objects is mirrored into the
 * native item list by the list's add, remove and move hooks. The time format is kept in managed
 * code and sent only when it changes.
 */
using System;

namespace Obvolio.Core
{
    public class MidiRecorder : RecorderBase
    {
        private enum InvokeID
        {
            SetTimeFormat = 0,
        }

        public MidiRecorder() : base(Interop.Construct(ObjectID.MidiRecorder, IntPtr.Zero))
        {
            // Each hook gets this recorder as Owner, and its native handle is inserted at the same
            // position. Removal clears Owner.
            _inputs.onItemAdded = delegate(int pos, MidiRecorderHook item) 
            { 
                item.Owner = this;
                InsertItem(pos, item.Handle);
            };
            _inputs.onItemRemoved = delegate(int pos, MidiRecorderHook item)
            {
                item.Owner = null;
                RemoveItem(pos);
            };
            _inputs.onItemMoved = delegate(int f, int t)
            {
                MoveItem(f, t);
            };
        }

        private ObservableList<MidiRecorderHook> _inputs=new ObservableList<MidiRecorderHook>();
        public ObservableList<MidiRecorderHook> Inputs 
        {
            get
            {
                return _inputs;
            }
        }

        private MidiRecorderTimeFormat _timeFormat = MidiRecorderTimeFormat.RealtimeCompatible;
        public MidiRecorderTimeFormat TimeFormat
        {
            get
            {
                return _timeFormat;
            }
            set
            {
                // Only a real change is sent. Because the default is never sent, setting
                // RealtimeCompatible first sends nothing.
                if (_timeFormat != value)
                {
                    Invoke(InvokeID.SetTimeFormat, (int)(_timeFormat = value));
                }
            }
        }
    }
}
