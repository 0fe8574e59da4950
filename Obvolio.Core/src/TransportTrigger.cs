/*
 * Wraps a native transport trigger. Each property setter caches its value for the getter and
 * pushes it through Invoke. The constructor registers Handler as the native callback, and Handler
 * forwards its int argument to Triggered when a delegate is set.
 */
using System;

namespace Obvolio.Core
{
    public class TransportTrigger : InteropObject
    {
        public Action<int> Triggered;

        public TransportTrigger()
            : base(Interop.Construct(Obvolio.Core.ObjectID.TransportTrigger, IntPtr.Zero))
        {
            // The delegate is kept in a field so it stays referenced for as long as this object
            // lives, while native code holds it.
            _handler = new ActionInt(Handler);
            Invoke((int)InvokeID.SetHandler, _handler);
        }

        public Transport Transport { get; internal set; }

        /// <summary>
        /// Does nothing when Transport is null. Otherwise it calls the owning transport's
        /// RevokeTrigger with this trigger.
        /// </summary>
        public void Revoke()
        {
            Transport?.RevokeTrigger(this);
        }

        private enum InvokeID
        {
            SetHandler,
            SetPosition,
            SetEndPosition,
            SetKind,
            SetEnabled,
        }

        void Handler(int arg)
        {
            if (Triggered != null)
                Triggered(arg);
        }

        private ActionInt _handler;

        private long _position;
        public long Position
        {
            get => _position;
            // The assignment inside the argument caches the value first, then sends it natively.
            set => Invoke((int)InvokeID.SetPosition, _position = value);
        }

        private long _endPosition;
        public long EndPosition
        {
            get => _endPosition;
            set => Invoke((int)InvokeID.SetEndPosition, _endPosition = value);
        }

        /// <summary>
        /// This field starts true locally, and no native call is made for that initial value.
        /// </summary>
        private bool _enabled = true;
        public bool Enabled
        {
            get => _enabled;
            set => Invoke((int)InvokeID.SetEnabled, _enabled = value);
        }

        private TransportTriggerKind _kind;
        public TransportTriggerKind Kind
        {
            get => _kind;
            // The enum is sent as its int value.
            set => Invoke((int)InvokeID.SetKind, (int)(_kind = value));
        }
    }
}
