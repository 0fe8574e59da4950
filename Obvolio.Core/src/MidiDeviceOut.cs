/*
 * Wraps a native MIDI output device that also acts as a MIDI source for a downstream node, a clock
 * target and a MIDI target. Like the input device, the name is sent before Virtual is looked up in
 * this class's own static list of registered names. The explicit interface members return native
 * interface handles obtained by Invoke each time they are read, and SetTarget/ClearTarget record
 * which object currently consumes this device's output.
 */
using System;
using System.Collections.Generic;

namespace Obvolio.Core
{
    public class MidiDeviceOut : ExecutionNode, IMidiClockTarget, IMidiSource, IMidiTarget
    {
        string _name;
        IMidiSource _midiSource;
        /// <summary>
        /// Separate from the input device's list, so a virtual output must be registered here as
        /// well.
        /// </summary>
        public static List<string> _virtualDevices = new List<string>();
        bool _virtual;

        public MidiDeviceOut(string name) : base(Interop.Construct(ObjectID.MidiDeviceOut))
        {
            _name = name;
            Invoke((uint)InvokeID.SetDeviceName, name);
            Virtual = _virtualDevices.Contains(name);
        }

        enum InvokeID
        {
            SetDeviceName = 0,
            IsPresent = 1,
            SetMidiSource = 2,
            AsIMidiClockTarget = 3,
            AsIMidiSource = 4,
            AsIMidiTarget = 5,
            SetVirtual = 6,
        }

        public string Name
        {
            get { return _name; }
        }

        public IMidiSource MidiSource
        {
            get { return _midiSource; }
            set
            {
                // The old source is detached first, so its recorded target is cleared before the
                // new link is made.
                if (_midiSource!=null)
                {
                    _midiSource.ClearTarget();
                }

                _midiSource = value; 
                // SetTarget both records this device as the source's consumer and returns the
                // handle the native side connects to; null sends a zero handle.
                Invoke((int)InvokeID.SetMidiSource, _midiSource == null ? IntPtr.Zero : _midiSource.SetTarget(this));
            }
        }

        /// <summary>
        /// Managed-only reference; assigning it makes no native call.
        /// </summary>
        public MidiMuxer Muxer { get; set; }

        public bool Virtual
        {
            get { return _virtual; }
            set
            {
                _virtual = value;
                Invoke((int)InvokeID.SetVirtual, _virtual);
            }
        }

        public static void RegisterVirtual(string name)
        {
            _virtualDevices.Add(name);
        }

        public static void EnumerateAll(Action<string> callback)
        {
            // Virtual names are listed before the system's output devices.
            _virtualDevices.ForEach(x => callback(x));
            Interop.EnumerateMidiOutDevices(name => callback(name));
        }

        public static List<string> DiscoverAll()
        {
            var l = new List<string>();
            EnumerateAll(x => l.Add(x));

            l.Sort(StringComparer.InvariantCultureIgnoreCase);
            return l;
        }

        #region IMidiClockTarget

        IntPtr IMidiClockTarget.Handle
        {
            get { return Invoke((int)InvokeID.AsIMidiClockTarget); }
        }

        /// <summary>
        /// Stored only on the managed side; no native call is made.
        /// </summary>
        MidiClockGenerator IMidiClockTarget.Generator { get; set; }

        #endregion

        #region IMidiSource

        IntPtr IMidiSource.SetTarget(object target)
        {
            _midiTarget = target;
            // Records the consumer and returns this device's native source interface, which the
            // consumer then hands to its own native object.
            return Invoke((int)InvokeID.AsIMidiSource);
        }

        void IMidiSource.ClearTarget()
        {
            _midiTarget = null;
        }

        private object _midiTarget;

        #endregion

        #region IMidiTarget

        IntPtr IMidiTarget.ItfHandle
        {
            get { return Invoke((int)InvokeID.AsIMidiTarget); }
        }

        #endregion
    }
}
