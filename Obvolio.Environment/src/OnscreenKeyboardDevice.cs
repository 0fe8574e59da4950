/*
 * Turns the MIDI traffic of a virtual "Onscreen Keyboard" device into observable per-channel
 * controller values. The constructor registers the virtual input and output devices; each time the
 * environment starts, it finds them again and attaches a monitor to the output and a hook to the
 * input's injector. Both routes hand their events to one shared MidiControllerDecoder. The decoder
 * reports controller events to OnMidiControllerEvent, which stores each value in a ValueMap for
 * that controller kind. The public accessors such as cc and pitchBend return the same ValueBase
 * objects, so a listener attached to one hears every later change.
 */
using System;
using System.Collections.Generic;
using Obvolio.Core;
using Obvolio.Utils;
using System.Reflection;

namespace Obvolio
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class OnscreenKeyboardDevice
    {
        Environment _environment;
        MidiDeviceIn _deviceIn;
        MidiDeviceOut _deviceOut;
        MidiMonitor _monitor;
        /// <summary>
        /// Supplies the StartUpdates/EndUpdates bracket that every value change notifies listeners
        /// within.
        /// </summary>
        GlobalScope _scope;

        public OnscreenKeyboardDevice(Environment environment)
        {
            _environment = environment;
            _scope = environment.GlobalScope;

            // The same translated name is used to look the devices up again once the environment
            // has started.
            MidiDeviceIn.RegisterVirtual(Translation.T("Onscreen Keyboard"));
            MidiDeviceOut.RegisterVirtual(Translation.T("Onscreen Keyboard"));

            // This handler runs on both transitions, so the else branch must undo everything the
            // started branch attached.
            environment.StartedStateChange += () => 
            {
                if (environment.IsStarted)
                {
                    _deviceIn = environment.FindMidiInDevice(Translation.T("Onscreen Keyboard"));
                    _deviceOut = environment.FindMidiOutDevice(Translation.T("Onscreen Keyboard"));

                    if (_deviceOut != null)
                    {
                        // The monitor watches the output device, so events sent out to the
                        // keyboard reach OnReceiveMidiEvent.
                        _monitor = new MidiMonitor();
                        _monitor.MidiSource = _deviceOut;
                        _monitor.Group = environment.OutputExecutionGroup;
                        _monitor.Callback = OnReceiveMidiEvent;
                    }

                    if (_deviceIn != null)
                    {
                        // Events injected into the keyboard's input pass through OnSendMidiEvent,
                        // so both directions feed the same decoder and the same value maps.
                        _deviceIn.Injector.Hook = OnSendMidiEvent;
                    }
                }
                else
                {
                    // Teardown detaches the hook and releases the monitor before dropping both
                    // device references.
                    if (_deviceIn != null)
                    {
                        _deviceIn.Injector.Hook = null;
                    }

                    if (_monitor != null)
                    {
                        _monitor.Group = null;
                        _monitor.Dispose();
                        _monitor = null;
                    }

                    _deviceIn = null;
                    _deviceOut = null;
                }
            };

            // Field initializers run before the constructor body, so _decoder already exists when
            // its callback is set here.
            _decoder.OnControllerEvent = OnMidiControllerEvent;
        }

        /// <summary>
        /// Returns null whenever the environment is stopped or the input device was not found.
        /// </summary>
        public MidiInjector Injector
        {
            get
            {
                return _deviceIn == null ? null : _deviceIn.Injector;
            }
        }

        public event Action<MidiEvent> MidiEventReceived;
        public event Action<MidiControllerEvent> MidiControllerEventReceived;

        /// <summary>
        /// Subscribers to MidiEventReceived see the raw event before the decoder can raise any
        /// controller event from it.
        /// </summary>
        void OnReceiveMidiEvent(MidiEvent me)
        {
            MidiEventReceived?.Invoke(me);
            _decoder.Decode(ref me);
        }

        /// <summary>
        /// Writes each decoded controller value into its map, then raises
        /// MidiControllerEventReceived, so a handler that reads cc() or similar already sees the
        /// new value.
        /// </summary>
        void OnMidiControllerEvent(MidiControllerEvent ce)
        {
            switch (ce.Kind)
            {
                case MidiControllerEventKind.ControlChange:
                    // The decoder's channel is zero-based and one is added for the 1-16 numbering
                    // the accessors check, so cc(7, 1) reads what a ControlChange for controller 7
                    // on channel 0 writes.
                    _ccValueMap.Get(ce.Controller, ce.Channel + 1).Update(_scope, ce.Value);
                    break;

                case MidiControllerEventKind.FineControlChange:
                    _fineCCValueMap.Get(ce.Controller, ce.Channel + 1).Update(_scope, ce.Value);
                    break;

                case MidiControllerEventKind.Program:
                    // Program, banked program, pitch bend and channel pressure are keyed by
                    // channel alone, with 0 as the second argument.
                    _programValueMap.Get(ce.Channel + 1, 0).Update(_scope, ce.Value);
                    break;

                case MidiControllerEventKind.BankedProgram:
                    _bankedProgramValueMap.Get(ce.Channel + 1, 0).Update(_scope, ce.Value);
                    break;

                case MidiControllerEventKind.PitchBend:
                    _pitchBendValueMap.Get(ce.Channel + 1, 0).Update(_scope, ce.Value);
                    break;

                case MidiControllerEventKind.ChannelPressure:
                    _channelPressureValueMap.Get(ce.Channel + 1, 0).Update(_scope, ce.Value);
                    break;

                case MidiControllerEventKind.RegisteredParameterCoarse:
                    _rpnCoarseValueMap.Get(ce.Controller, ce.Channel + 1).Update(_scope, ce.Value);
                    break;

                case MidiControllerEventKind.RegisteredParameterFine:
                    _rpnFineValueMap.Get(ce.Controller, ce.Channel + 1).Update(_scope, ce.Value);
                    break;

                case MidiControllerEventKind.NonRegisteredParameterCoarse:
                    _nrpnCoarseValueMap.Get(ce.Controller, ce.Channel + 1).Update(_scope, ce.Value);
                    break;

                case MidiControllerEventKind.NonRegisteredParameterFine:
                    _nrpnFineValueMap.Get(ce.Controller, ce.Channel + 1).Update(_scope, ce.Value);
                    break;
            }

            // Raised for every kind, including kinds the switch does not store.
            MidiControllerEventReceived?.Invoke(ce);
        }

        void OnSendMidiEvent(MidiEvent me)
        {
            _decoder.Decode(ref me);
        }

        /// <summary>
        /// Holds one integer controller value and the listeners watching it; it starts at the value
        /// given to it and changes only through Update.
        /// </summary>
        class ValueBase : IValue
        {
            public ValueBase(int value)
            {
                _value = value;
            }

            /// <summary>
            /// Walks the listeners from last to first, so a listener that removes itself during its
            /// callback does not cause another listener to be skipped.
            /// </summary>
            void FireChange(GlobalScope scope)
            {
                if (_listeners != null)
                {
                    scope.StartUpdates();
                    for (int i = _listeners.Count - 1; i >= 0; i--)
                    {
                        _listeners[i].OnValueChanged(this);
                    }
                    scope.EndUpdates();
                }
            }

            /// <summary>
            /// Listeners are notified only when the value actually changes; sending the same value
            /// twice fires once.
            /// </summary>
            public void Update(GlobalScope scope, int value)
            {
                if (_value != value)
                {
                    _value = value;
                    FireChange(scope);
                }
            }

            int _value;
            List<IValueListener> _listeners;

            public object Value
            {
                get
                {
                    return _value;
                }
            }

            /// <summary>
            /// The listener list is created on first use, so a value with no listeners holds none.
            /// </summary>
            void IValue.AddListener(IValueListener listener)
            {
                if (_listeners == null)
                    _listeners = new List<IValueListener>();
                _listeners.Add(listener);
            }

            void IValue.RemoveListener(IValueListener listener)
            {
                if (_listeners == null)
                    return;

                _listeners.Remove(listener);
            }
        }


        /// <summary>
        /// Packs the two arguments into one key as (second &lt;&lt; 16) | first and creates a zero
        /// value on first lookup. For example, cc(7, 2) calls Get(7, 2), giving key (2 &lt;&lt; 16)
        /// | 7 = 131079. Lookups and updates must pass their arguments in the same order to meet at
        /// the same entry.
        /// </summary>
        class ValueMap : Dictionary<int, ValueBase>
        {
            public ValueBase Get(int midiChannel, int ccNumber = 0)
            {
                int key = (ccNumber << 16) | midiChannel;

                ValueBase velocityControl;
                if (!TryGetValue(key, out velocityControl))
                {
                    velocityControl = new ValueBase(0);
                    this[key] = velocityControl;
                }

                return velocityControl;
            }
        }

        /// <summary>
        /// Shared by the input hook and the output monitor; its OnControllerEvent callback is set
        /// in the constructor.
        /// </summary>
        MidiControllerDecoder _decoder = new MidiControllerDecoder();
        ValueMap _ccValueMap = new ValueMap();
        ValueMap _programValueMap = new ValueMap();
        ValueMap _bankedProgramValueMap = new ValueMap();
        ValueMap _fineCCValueMap = new ValueMap();
        ValueMap _pitchBendValueMap = new ValueMap();
        ValueMap _channelPressureValueMap = new ValueMap();
        ValueMap _rpnCoarseValueMap = new ValueMap();
        ValueMap _rpnFineValueMap = new ValueMap();
        ValueMap _nrpnCoarseValueMap = new ValueMap();
        ValueMap _nrpnFineValueMap = new ValueMap();

        /// <summary>
        /// Channels are 1-based in this public interface; 0 or 17 throws.
        /// </summary>
        void checkChannelNumber(int midiChannel)
        {
            if (midiChannel < 1 || midiChannel > 16)
            {
                throw new InvalidOperationException($"Invalid MIDI Channel Number (must be 1-16)");
            }
        }

        /// <summary>
        /// 0-16383 is the 14-bit range. It fits below bit 16 of the ValueMap key, so the channel
        /// bits are never overlapped.
        /// </summary>
        void checkParameterNumber(int parameterNumber)
        {
            if (parameterNumber < 0 || parameterNumber > 16383)
            {
                throw new InvalidOperationException($"Invalid Parameter Number (must be 0-16383)");
            }
        }

        /// <summary>
        /// Each single-argument accessor defaults to channel 1.
        /// </summary>
        public IValue cc(int ccNumber)
        {
            return cc(ccNumber, 1);
        }

        /// <summary>
        /// Validates both arguments before lookup, so an invalid request throws without creating a
        /// map entry; a valid one returns a value at 0 if nothing has been received yet.
        /// </summary>
        public IValue cc(int ccNumber, int midiChannel)
        {
            checkChannelNumber(midiChannel);

            if (ccNumber < 0 || ccNumber > 127)
            {
                throw new InvalidOperationException($"Invalid CC Number (must be 0-127");
            }

            return _ccValueMap.Get(ccNumber, midiChannel);
        }


        public IValue finecc(int ccNumber)
        {
            return finecc(ccNumber, 1);
        }

        /// <summary>
        /// Only controllers 0-31 are accepted here.
        /// </summary>
        public IValue finecc(int ccNumber, int midiChannel)
        {
            checkChannelNumber(midiChannel);

            if (ccNumber < 0 || ccNumber > 31)
            {
                throw new InvalidOperationException($"Invalid CC Number (must be 0-31");
            }

            return _fineCCValueMap.Get(ccNumber, midiChannel);
        }


        public IValue program()
        {
            return program(1);
        }

        public IValue program(int midiChannel)
        {
            checkChannelNumber(midiChannel);
            return _programValueMap.Get(midiChannel, 0);
        }


        public IValue bankedProgram()
        {
            return bankedProgram(1);
        }

        public IValue bankedProgram(int midiChannel)
        {
            checkChannelNumber(midiChannel);
            return _bankedProgramValueMap.Get(midiChannel, 0);
        }



        public IValue pitchBend()
        {
            return pitchBend(1);
        }

        public IValue pitchBend(int midiChannel)
        {
            checkChannelNumber(midiChannel);
            return _pitchBendValueMap.Get(midiChannel, 0);
        }

        public IValue channelPressure()
        {
            return channelPressure(1);
        }

        public IValue channelPressure(int midiChannel)
        {
            checkChannelNumber(midiChannel);
            return _channelPressureValueMap.Get(midiChannel, 0);
        }



        public IValue rpnCoarse(int paramNumber)
        {
            return rpnCoarse(paramNumber, 1);
        }

        /// <summary>
        /// Checks the channel before the parameter number, so a request where both are invalid
        /// reports the channel.
        /// </summary>
        public IValue rpnCoarse(int paramNumber, int midiChannel)
        {
            checkChannelNumber(midiChannel);
            checkParameterNumber(paramNumber);

            return _rpnCoarseValueMap.Get(paramNumber, midiChannel);
        }


        public IValue rpnFine(int paramNumber)
        {
            return rpnFine(paramNumber, 1);
        }

        public IValue rpnFine(int paramNumber, int midiChannel)
        {
            checkChannelNumber(midiChannel);
            checkParameterNumber(paramNumber);
            return _rpnFineValueMap.Get(paramNumber, midiChannel);
        }



        public IValue nrpnCoarse(int paramNumber)
        {
            return nrpnCoarse(paramNumber, 1);
        }

        public IValue nrpnCoarse(int paramNumber, int midiChannel)
        {
            checkChannelNumber(midiChannel);
            checkParameterNumber(paramNumber);
            return _nrpnCoarseValueMap.Get(paramNumber, midiChannel);
        }


        public IValue nrpnFine(int paramNumber)
        {
            return nrpnFine(paramNumber, 1);
        }

        public IValue nrpnFine(int paramNumber, int midiChannel)
        {
            checkChannelNumber(midiChannel);
            checkParameterNumber(paramNumber);
            return _nrpnFineValueMap.Get(paramNumber, midiChannel);
        }

    }
}
