/*
 * Wraps a native MIDI input device, looked up by name. The constructor sends the name first and
 * then sets Virtual from a static list of registered virtual names, so RegisterVirtual must run
 * before a device of that name is created. The static helpers list virtual names together with the
 * system's input devices, and incoming events can be passed to an optional injector.
 */
using System;
using System.Collections.Generic;

namespace Obvolio.Core
{
    public class MidiDeviceIn : ExecutionNode
    {
        IMidiClockTarget _midiClockTarget;
        bool _virtual;
        MidiInjector _injector;
        string _name;
        /// <summary>
        /// Shared by every instance and filled only by RegisterVirtual; the same name registered
        /// twice is listed twice.
        /// </summary>
        public static List<string> _virtualDevices = new List<string>();

        public MidiDeviceIn(string name) : base(Interop.Construct(ObjectID.MidiDeviceIn))
        {
            _name = name;
            Invoke((int)InvokeID.SetDeviceName, _name);
            Virtual = _virtualDevices.Contains(name);
        }

        enum InvokeID
        {
            SetDeviceName = 0,
            SetMidiClockTarget = 1,
            SetVirtual = 2,
            SetInjector = 3,
            IsPresent = 4,
            EnumHeldEvents = 5,
        }

        public string Name
        {
            get { return _name; }
        }

        public IMidiClockTarget MidiClockTarget
        {
            get { return _midiClockTarget; }
            set { _midiClockTarget = value; Invoke((int)InvokeID.SetMidiClockTarget, value == null ? IntPtr.Zero : value.Handle); }
        }

        public bool Virtual
        {
            get { return _virtual; }
            // The flag is stored and sent to the native side on each assignment, including the one
            // in the constructor.
            set { _virtual = value; Invoke((int)InvokeID.SetVirtual, value); }
        }

        public MidiInjector Injector
        {
            get { return _injector; }
            set { _injector = value; Invoke((int)InvokeID.SetInjector, value.HandleSafe()); }
        }

        /// <summary>
        /// Does nothing when no injector has been set.
        /// </summary>
        public void Inject(MidiEvent e)
        {
            if (_injector != null)
                _injector.Inject(e);
        }

        public static void RegisterVirtual(string name)
        {
            _virtualDevices.Add(name);
        }

        public static void EnumerateAll(Action<string> callback)
        {
            // Virtual names come first and native input devices after them; DiscoverAll later
            // sorts them together.
            _virtualDevices.ForEach(x => callback(x));
            Interop.EnumerateMidiInDevices(name => callback(name));
        }

        public static List<string> DiscoverAll()
        {
            var l = new List<string>();
            EnumerateAll(x => l.Add(x));

            // The sort is case-insensitive and culture-invariant, so the result does not keep the
            // enumeration order.
            l.Sort(StringComparer.InvariantCultureIgnoreCase);
            return l;
        }

        /// <summary>
        /// Managed-only: setting it sends nothing to the native object.
        /// </summary>
        public MidiRouter Router { get; set; }

        public void EnumHeldEvents(EnumHeldEventsCallback callback)
        {
            Invoke((uint)InvokeID.EnumHeldEvents, callback);
        }
    }
}
