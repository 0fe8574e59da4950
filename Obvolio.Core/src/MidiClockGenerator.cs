using System;

namespace Obvolio.Core
{
    /// <summary>
    /// Sends MIDI clock from a transport to its targets (output devices). With PassThrough on, it
    /// relays the clock a listener receives instead of making its own.
    /// </summary>
    public class MidiClockGenerator : ExecutionNode
    {
        public MidiClockGenerator() : base(Interop.Construct(ObjectID.MidiClockGenerator, IntPtr.Zero))
        {
            // The native target list follows Targets position for position.
            _targets.onItemAdded = (pos, item) =>
            {
                item.Generator = this;
                InsertItem(pos, item.Handle);
            };
            _targets.onItemRemoved = (pos, item) =>
            {
                item.Generator = null;
                RemoveItem(pos);
            };
            _targets.onItemMoved = (from, to) => MoveItem(from, to);
        }

        private enum InvokeID
        {
            SetTransport = 0,
            SetPassThrough = 1,
        }

        private Transport _transport;
        public Transport Transport
        {
            get { return _transport; }
            set
            {
                _transport = value;
                Invoke(InvokeID.SetTransport, _transport.HandleSafe());
            }
        }

        private bool _passThrough;
        public bool PassThrough
        {
            get { return _passThrough; }
            set { Invoke(InvokeID.SetPassThrough, _passThrough = value); }
        }

        private ObservableList<IMidiClockTarget> _targets = new ObservableList<IMidiClockTarget>();
        public ObservableList<IMidiClockTarget> Targets
        {
            get { return _targets; }
        }
    }
}
