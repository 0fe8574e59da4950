/*
 * Injects MIDI events and timed callbacks into a native injector node from managed code, either to
 * a given IMidiTarget handle or with a zero handle when there is no target. Settings properties
 * keep a managed copy and forward each change through Invoke. The controller-kind overload turns
 * one high-level action into one or more MidiEvents (split 14-bit values, RPN/NRPN sequences,
 * SysEx messages or realtime status bytes). It routes each one through the single-event Inject, so
 * the Hook and the MidiMuxer bookkeeping see every piece.
 */
using System;
using System.Collections.Generic;

namespace Obvolio.Core
{
    public class MidiInjector : ExecutionNode, IMidiSource
    {
        public MidiInjector() : base(Interop.Construct(ObjectID.MidiInjector, IntPtr.Zero))
        {
        }

        private enum InvokeID
        {
            AsIMidiSource = 0,
            SetDelayOneBuffer = 1,
            SetRealtime = 2,
            SetUpdateMidiInputActivity = 3,
            CancelAll = 4,
            SetBlocked = 5,
            WaitUntilClear = 6,
            IsClear = 7,
        }

        private bool _delayOneBuffer;
        private bool _updateMidiInputActivity;
        private bool _blocked;

        public bool DelayOneBuffer
        {
            get
            {
                return _delayOneBuffer;
            }
            set
            {
                _delayOneBuffer = value;
                Invoke(InvokeID.SetDelayOneBuffer, value);
            }
        }

        /// <summary>
        /// Realtime starts true and the other flags start false in the managed copy only; nothing
        /// is sent until a setter runs.
        /// </summary>
        private bool _realtime = true;

        public bool Realtime
        {
            get
            {
                return _realtime;
            }
            set
            {
                _realtime = value;
                Invoke(InvokeID.SetRealtime, value);
            }
        }


        public bool UpdateMidiInputActivity
        {
            get
            {
                return _updateMidiInputActivity;
            }
            set
            {
                _updateMidiInputActivity = value;
                Invoke(InvokeID.SetUpdateMidiInputActivity, value);
            }
        }

        public bool Blocked
        {
            get { return _blocked; }
            set
            {
                _blocked = value;
                Invoke(InvokeID.SetBlocked, value);
            }
        }

        public void CancelAll()
        {
            Invoke(InvokeID.CancelAll);
        }

        public void WaitUntilClear()
        {
            Invoke(InvokeID.WaitUntilClear);
        }

        /// <summary>
        /// True when no injected event or callback is still waiting to be delivered.
        /// </summary>
        public bool IsClear
        {
            get { return Invoke(InvokeID.IsClear).ToInt32() != 0; }
        }

        /// <summary>
        /// Shortcut that uses no target (an IntPtr.Zero handle) with blocking on.
        /// </summary>
        public void Inject(MidiEvent e)
        {
            Inject(null, true, e);
        }

        public Action<MidiEvent> Hook { get; set; }

        public void Inject(IMidiTarget target, bool blocking, MidiEvent e)
        {
            // Hook runs before the event is converted and sent, once per event, including each
            // piece of a multi-event action.
            if (Hook != null)
                Hook(e);

            var midiEvent = e.ToMIDIEVENT();

            Interop.InjectMidi(Handle, target == null ? IntPtr.Zero : target.ItfHandle, blocking, ref midiEvent);
            // After sending, a MidiMuxer target records controller values through OnInjected so
            // GetCCValue can report them. Other targets get no bookkeeping.
            var muxer = target as MidiMuxer;
            if (muxer != null)
            {
                muxer.OnInjected(e);
            }
        }

        public void Inject(uint timestamp, bool blocking, Action callback)
        {
            Action handler = null;
            // The handler removes itself from _keepAlive before calling callback. The set
            // therefore holds each pending handler until it runs, and releases it even if callback
            // throws.
            handler = () =>
            {
                _keepAlive.Remove(handler);
                callback();
            };
            _keepAlive.Add(handler);
            Interop.InjectCallback(Handle, timestamp, blocking, handler);
        }

        /// <summary>
        /// Handlers passed to InjectCallback that have not run yet.
        /// </summary>
        HashSet<Action> _keepAlive = new HashSet<Action>();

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

        public void Inject(IMidiTarget target, bool blocking, int channel, MidiControllerEventKind kind, int controller, int value, uint timestamp = 0)
        {
            // Kinds not listed inject nothing. Where "controller < 0" picks value as the number,
            // controller is an optional fixed number and value is the incoming data.
            switch (kind)
            {
                case MidiControllerEventKind.Controller:
                    Inject(target, blocking, MidiEvent.MakeController(channel, controller, value, timestamp));
                    break;

                case MidiControllerEventKind.ControllerSwitch:
                    // Any nonzero value becomes 127; for example 5 gives 127 and 0 gives 0.
                    Inject(target, blocking, MidiEvent.MakeController(channel, controller, value == 0 ? 0 : 127, timestamp));
                    break;

                case MidiControllerEventKind.ControllerButton:
                    Inject(target, blocking, MidiEvent.MakeController(channel, controller, 127, timestamp));
                    // Press at timestamp and release 100 later. When timestamp is 0 the release
                    // time comes from the system clock, so a clock of 5000 gives 5100.
                    Inject(target, blocking, MidiEvent.MakeController(channel, controller, 0, timestamp == 0 ? CoreEngine.SystemTimeMS() + 100 : timestamp + 100));
                    break;

                case MidiControllerEventKind.ControllerNonEdgeButton:
                    Inject(target, blocking, MidiEvent.MakeController(channel, controller, 127, timestamp));
                    break;

                case MidiControllerEventKind.FineController:
                    // 14-bit split: value 1000 sends 7 on controller and 104 on controller + 32.
                    Inject(target, blocking, MidiEvent.MakeController(channel, controller, (value >> 7) & 0x7F, timestamp));
                    Inject(target, blocking, MidiEvent.MakeController(channel, controller + 32, value & 0x7F, timestamp));
                    break;

                case MidiControllerEventKind.ProgramChange:
                    {
                        int program = controller < 0 ? value : controller;
                        Inject(target, blocking, MidiEvent.MakeProgramChange(channel, program, timestamp));
                        break;
                    }

                case MidiControllerEventKind.BankedProgramChange:
                    {
                        // fullProgram packs the bank MSB in bits 14 to 20, the bank LSB in bits 7
                        // to 13 and the program in bits 0 to 6. For example (2<<14)|(3<<7)|5 =
                        // 33157 sends CC0 2, CC32 3 and program 5. value is used when controller
                        // is negative or equals 0x808080.
                        int fullProgram = controller < 0 || controller == 0x808080 ? value : controller;
                        Inject(target, blocking, MidiEvent.MakeController(channel, 0x00, (fullProgram >> 14) & 0x7F, timestamp));
                        Inject(target, blocking, MidiEvent.MakeController(channel, 0x20, (fullProgram >> 7) & 0x7F, timestamp));
                        Inject(target, blocking, MidiEvent.MakeProgramChange(channel, fullProgram & 0x7F, timestamp));
                        break;
                    }

                case MidiControllerEventKind.PitchBend:
                    // The cast keeps only the low 16 bits of value.
                    Inject(target, blocking, MidiEvent.MakePitchBend(channel, (short)value, timestamp));
                    break;

                case MidiControllerEventKind.ChannelPressure:
                    Inject(target, blocking, MidiEvent.MakeChannelPressure(channel, value, timestamp));
                    break;

                case MidiControllerEventKind.Note:
                    // With no fixed controller, value is the note and velocity is 127. Otherwise
                    // controller is the note and value is the velocity.
                    if (controller < 0)
                    {
                        Inject(target, blocking, MidiEvent.MakeNoteOn(channel, value, 127, timestamp));
                    }
                    else
                    {
                        Inject(target, blocking, MidiEvent.MakeNoteOn(channel, controller, value, timestamp));
                    }
                    break;

                case MidiControllerEventKind.NoteOff:
                    Inject(target, blocking, MidiEvent.MakeNoteOff(channel, controller < 0 ? value : controller, timestamp));
                    break;

                case MidiControllerEventKind.RpnCoarse:
                    // RPN sequence: the parameter number is split across CC101 (high 7 bits) and
                    // CC100 (low 7 bits), then data entry follows on CC6. The coarse form sends
                    // only the low 7 bits of value.
                    Inject(target, blocking, MidiEvent.MakeController(channel, 101, (controller >> 7) & 0x7F, timestamp));
                    Inject(target, blocking, MidiEvent.MakeController(channel, 100, controller & 0x7F, timestamp));
                    Inject(target, blocking, MidiEvent.MakeController(channel, 6, value & 0x7F, timestamp));
                    break;

                case MidiControllerEventKind.RpnFine:
                    Inject(target, blocking, MidiEvent.MakeController(channel, 101, (controller >> 7) & 0x7F, timestamp));
                    Inject(target, blocking, MidiEvent.MakeController(channel, 100, controller & 0x7F, timestamp));
                    // The fine form sends a 14-bit value: the high 7 bits on CC6 and the low 7 on
                    // CC38.
                    Inject(target, blocking, MidiEvent.MakeController(channel, 6, (value >> 7) & 0x7F, timestamp));
                    Inject(target, blocking, MidiEvent.MakeController(channel, 38, value & 0x7F, timestamp));
                    break;

                case MidiControllerEventKind.NRpnCoarse:
                    // Same as RPN, but the parameter is selected through CC99 and CC98.
                    Inject(target, blocking, MidiEvent.MakeController(channel, 99, (controller >> 7) & 0x7F, timestamp));
                    Inject(target, blocking, MidiEvent.MakeController(channel, 98, controller & 0x7F, timestamp));
                    Inject(target, blocking, MidiEvent.MakeController(channel, 6, value & 0x7F, timestamp));
                    break;

                case MidiControllerEventKind.NRpnFine:
                    Inject(target, blocking, MidiEvent.MakeController(channel, 99, (controller >> 7) & 0x7F, timestamp));
                    Inject(target, blocking, MidiEvent.MakeController(channel, 98, controller & 0x7F, timestamp));
                    Inject(target, blocking, MidiEvent.MakeController(channel, 6, (value >> 7) & 0x7F, timestamp));
                    Inject(target, blocking, MidiEvent.MakeController(channel, 38, value & 0x7F, timestamp));
                    break;

                case MidiControllerEventKind.MasterVolume:
                case MidiControllerEventKind.MasterBalance:
                    {
                        // Universal realtime SysEx: byte 2 takes controller as the device id, and
                        // byte 4 is 1 for volume and 2 for balance. Bytes 5 and 6 carry the low
                        // then the high 7 bits of value, so 8192 gives 0 and 64.
                        var data = new byte[] { 0xF0, 0x7F, 0, 4, 0, 0, 0, 0xF7 };
                        data[2] = (byte)controller;
                        data[4] = kind == MidiControllerEventKind.MasterVolume ? (byte)1 : (byte)2;
                        data[5] = (byte)(value & 127);
                        data[6] = (byte)((value >> 7) & 127);
                        Inject(target, blocking, MidiEvent.MakeSysex(data, timestamp));
                        break;
                    }

                case MidiControllerEventKind.MmcStop:
                case MidiControllerEventKind.MmcPlay:
                case MidiControllerEventKind.MmcDeferredPlay:
                case MidiControllerEventKind.MmcFastForward:
                case MidiControllerEventKind.MmcRewind:
                case MidiControllerEventKind.MmcRecordPunchIn:
                case MidiControllerEventKind.MmcRecordPunchOut:
                case MidiControllerEventKind.MmcRecordReady:
                case MidiControllerEventKind.MmcPause:
                case MidiControllerEventKind.MmcEject:
                case MidiControllerEventKind.MmcChase:
                case MidiControllerEventKind.MmcReset:
                    {
                        // The command byte is the kind's integer value minus 19, so it depends on
                        // where the MMC kinds sit in MidiControllerEventKind. controller is masked
                        // to 7 bits as the device id.
                        var data = new byte[] { 0xF0, 0x7f, (byte)(controller & 0x7f), 0x06, (byte)((int)kind - 19), 0xf7 };
                        Inject(target, blocking, MidiEvent.MakeSysex(data, timestamp));
                        break;
                    }

                case MidiControllerEventKind.SongSelect:
                    {
                        int songNumber = controller < 0 ? value : controller;
                        Inject(target, blocking, MidiEvent.MakeSongSelect(songNumber, timestamp));
                        break;
                    }

                case MidiControllerEventKind.ClockStart:
                    // Realtime status bytes are sent with no data bytes: 0xFA for start, 0xFB for
                    // continue, 0xFC for stop.
                    Inject(target, blocking, new MidiEvent(timestamp, 0xFA, 0, 0, 0));
                    break;

                case MidiControllerEventKind.ClockContinue:
                    Inject(target, blocking, new MidiEvent(timestamp, 0xFB, 0, 0, 0));
                    break;

                case MidiControllerEventKind.ClockStop:
                    Inject(target, blocking, new MidiEvent(timestamp, 0xFC, 0, 0, 0));
                    break;
            }
        }
    }
}
