/*
 * Wraps a native monitor node that reads from an upstream MIDI source and passes each event to a
 * managed callback. Setting MidiSource links the source by handing its SetTarget handle to the
 * native side. Setting Callback installs one internal MIDIEVENT delegate with the native node, and
 * that delegate converts each event to a MidiEvent before calling the current Callback.
 */
using System;

namespace Obvolio.Core
{
    public class MidiMonitor : ExecutionNode, IMidiSource
    {
        public MidiMonitor() : base(Interop.Construct(ObjectID.MidiMonitor, IntPtr.Zero))
        {
            // Name is used only by ToString and the LogToConsole lines.
            Name = "<unknown>";
        }

        #region InvokeID

        private enum InvokeID
        {
            SetCallback = 0,
            SetMidiSource = 1,
            AsIMidiSource = 2,
        }

        #endregion

        public string Name { get; set; }

        private IMidiSource _midiSource;
        public IMidiSource MidiSource
        {
            get
            {
                return _midiSource;
            }
            set
            {
                if (_midiSource != null)
                {
                    // The old source is detached before the new source's handle, or IntPtr.Zero
                    // for null, is sent.
                    _midiSource.ClearTarget();
                }
                _midiSource = value;
                Invoke(InvokeID.SetMidiSource, _midiSource == null ? IntPtr.Zero : _midiSource.SetTarget(this));
            }
        }

        /// <summary>
        /// Holds the delegate given to the native side; it changes only through InternalCallback,
        /// so each change is sent with SetCallback.
        /// </summary>
        private MidiDataCallback _internalCallback;
        private MidiDataCallback InternalCallback
        {
            get
            {
                return _internalCallback;
            }
            set
            {
                _internalCallback = value;
                Invoke(InvokeID.SetCallback, value);
            }
        }

        private Action<MidiEvent> _callback;
        public Action<MidiEvent> Callback
        {
            get
            {
                return _callback;
            }
            set
            {
                _callback = value;
                // The wrapper reads _callback at call time, so it is installed once and later
                // non-null assignments only swap _callback with no Invoke. Setting null removes
                // the wrapper and sends null.
                if (_callback != null)
                {
                    if (_internalCallback == null)
                    {
                        InternalCallback = delegate(MIDIEVENT me)
                        {
                            _callback(new MidiEvent(me));
                        };
                    }
                }
                else
                {
                    if (_internalCallback != null)
                    {
                        InternalCallback = null;
                    }
                }
            }
        }

        public void LogToConsole()
        {
            // Replaces any callback already set.
            Callback = me =>
            {
                Console.WriteLine("{0}: {1}", Name, me);
            };
        }

        public override string ToString()
        {
            return string.Format("MIDI Monitor: {0}", Name);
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
