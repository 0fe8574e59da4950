using System;

namespace Obvolio.Core
{
    /// <summary>
    /// Sits in a MIDI path and hands the controller events passing through it to its entries
    /// (bindings, watches). An entry may let the event go on, swallow it, or hold the hook until
    /// ReleaseBlock.
    /// </summary>
    public class MidiControllerHook : ExecutionNode, IMidiSource
    {
        public MidiControllerHook() : base(Interop.Construct(ObjectID.MidiControllerHook, IntPtr.Zero))
        {
            // The native entry list follows Entries position for position.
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
            _entries.onItemMoved = (from, to) =>
            {
                MoveItem(from, to);
            };
        }

        private enum InvokeID
        {
            AsIMidiSource = 0,
            SetMidiSource = 1,
            ReleaseBlock = 2,
        }

        private IMidiSource _midiSource;
        public IMidiSource MidiSource
        {
            get { return _midiSource; }
            set
            {
                if (_midiSource != null)
                {
                    _midiSource.ClearTarget();
                }
                _midiSource = value;
                Invoke(InvokeID.SetMidiSource, _midiSource == null ? IntPtr.Zero : _midiSource.SetTarget(this));
            }
        }

        private ObservableList<MidiControllerHookEntry> _entries = new ObservableList<MidiControllerHookEntry>();
        public ObservableList<MidiControllerHookEntry> Entries
        {
            get { return _entries; }
        }

        /// <summary>
        /// Lets events pass again after an entry with the Blocking routing mode held them.
        /// </summary>
        public void ReleaseBlock()
        {
            Invoke(InvokeID.ReleaseBlock);
        }

        #region IMidiSource Members

        private object _midiTarget;
        nint IMidiSource.SetTarget(object target)
        {
            _midiTarget = target;
            return Invoke(InvokeID.AsIMidiSource);
        }

        void IMidiSource.ClearTarget()
        {
            _midiTarget = null;
        }

        #endregion
    }
}
