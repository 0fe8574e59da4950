using System;

namespace Obvolio.Core
{
    /// <summary>
    /// One watch in a controller hook: the kind, channel (-1 any) and controller (-1 any) it
    /// matches, the order among entries, what happens to a matched event, and the callback (or
    /// direct handler) that receives it. Each setter keeps the value and passes it on.
    /// </summary>
    public class MidiControllerHookEntry : InteropObject
    {
        public MidiControllerHookEntry() : base(Interop.Construct(ObjectID.MidiControllerHookEntry, IntPtr.Zero))
        {
        }

        private enum InvokeID
        {
            SetKind = 0,
            SetController = 1,
            SetChannel = 2,
            SetSortOrder1 = 3,
            SetSortOrder2 = 4,
            SetTriggerPeriod = 5,
            SetRoutingMode = 6,
            SetCallback = 7,
            SetHandler = 8,
        }

        private MidiControllerEventKind _kind;
        public MidiControllerEventKind Kind
        {
            get { return _kind; }
            set { Invoke(InvokeID.SetKind, (int)(_kind = value)); }
        }

        private int _controller = -1;
        public int Controller
        {
            get { return _controller; }
            set { Invoke(InvokeID.SetController, _controller = value); }
        }

        private int _channel = -1;
        public int Channel
        {
            get { return _channel; }
            set { Invoke(InvokeID.SetChannel, _channel = value); }
        }

        private int _sortOrder1;
        public int SortOrder1
        {
            get { return _sortOrder1; }
            set { Invoke(InvokeID.SetSortOrder1, _sortOrder1 = value); }
        }

        private int _sortOrder2;
        public int SortOrder2
        {
            get { return _sortOrder2; }
            set { Invoke(InvokeID.SetSortOrder2, _sortOrder2 = value); }
        }

        private int _triggerPeriod;
        public int TriggerPeriod
        {
            get { return _triggerPeriod; }
            set { Invoke(InvokeID.SetTriggerPeriod, _triggerPeriod = value); }
        }

        private MidiHookRoutingMode _routingMode;
        public MidiHookRoutingMode RoutingMode
        {
            get { return _routingMode; }
            set { Invoke(InvokeID.SetRoutingMode, (int)(_routingMode = value)); }
        }

        private Action<MidiControllerEvent> _callback;
        private MidiControllerCallback _internalCallback;
        /// <summary>
        /// Called on the engine's thread for each matching event.
        /// </summary>
        public Action<MidiControllerEvent> Callback
        {
            get { return _callback; }
            set
            {
                _callback = value;
                // The field keeps the delegate alive while native code may call it; it reads
                // _callback on each call, so swapping callbacks needs no new registration.
                if (_internalCallback == null)
                {
                    _internalCallback = e => _callback?.Invoke(e);
                    Invoke(InvokeID.SetCallback, _internalCallback);
                }
            }
        }

        private MidiControllerHookHandler _handler;
        /// <summary>
        /// Delivers matched events straight to its target, without going through the callback.
        /// </summary>
        public MidiControllerHookHandler Handler
        {
            get { return _handler; }
            set
            {
                _handler = value;
                if (_handler != null)
                    _handler.Owner = _owner;
                Invoke(InvokeID.SetHandler, _handler.HandleSafe());
            }
        }

        private MidiControllerHook _owner;
        public MidiControllerHook Owner
        {
            get { return _owner; }
            internal set
            {
                _owner = value;
                if (_handler != null)
                    _handler.Owner = value;
            }
        }
    }
}
