/*
 * Holds one MIDI message as four status/data bytes, a timestamp and an optional sys-ex payload,
 * and converts it to and from the native MIDIEVENT layout. The accessors decode the kind from the
 * status byte and return -1 when a field does not apply, and the setters mask values to 7 bits.
 * Static Make* factories build common channel and sys-ex messages, while ToString and NameOfCC
 * give readable text. Copying the struct copies the bytes, but both copies share the same data
 * array.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Obvolio.Core
{
    public struct MidiEvent
    {
        /// <summary>
        /// Sets data to null. Sys-ex callers assign data afterwards, as MakeSysex does.
        /// </summary>
        public MidiEvent(UInt32 timeStamp, byte b1, byte b2, byte b3 = 0, byte b4 = 0)
        {
            this.b1 = b1;
            this.b2 = b2;
            this.b3 = b3;
            this.b4 = b4;
            this.timeStamp = timeStamp;
            this.data = null;
        }

        /// <summary>
        /// A channel mask selecting all 16 MIDI channels.
        /// </summary>
        public const uint ChannelAll = 0xFFFF;

        /// <summary>
        /// The inverse of ToMIDIEVENT: a sys-ex payload is copied out of the native buffer, which
        /// is only valid during the call that passed it.
        /// </summary>
        internal MidiEvent(MIDIEVENT me)
        {
            this.b1 = me.b1;
            this.b2 = me.b2;
            this.b3 = me.b3;
            this.b4 = me.b4;
            this.timeStamp = me.timeStamp;
            this.data = null;
            // A null pointer or a zero length leaves data null, so an empty payload never becomes
            // an empty array.
            if (me.pData != IntPtr.Zero && me.cbData > 0)
            {
                this.data = new byte[me.cbData];
                Marshal.Copy(me.pData, this.data, 0, (int)me.cbData);
            }
        }

        internal MIDIEVENT ToMIDIEVENT()
        {
            MIDIEVENT me = new MIDIEVENT();
            me.b1 = this.b1;
            me.b2 = this.b2;
            me.b3 = this.b3;
            me.b4 = this.b4;
            me.timeStamp = this.timeStamp;
            if (this.data!=null)
            {
                // The array is pinned only while BlobAlloc runs and is unpinned right after. pData
                // holds what BlobAlloc returns, not the managed array's address.
                GCHandle pin = GCHandle.Alloc(this.data, GCHandleType.Pinned);
                me.pData = Interop.BlobAlloc(pin.AddrOfPinnedObject(), this.data.Length);
                me.cbData = (UInt32)this.data.Length;
                pin.Free();
            }
            else
            {
                me.pData = IntPtr.Zero;
                me.cbData = 0;
            }
            return me;
        }

        /// <summary>
        /// b1 is the status byte: for channel messages the high nibble is the kind and the low
        /// nibble the channel. b2 and b3 are the data bytes.
        /// </summary>
        public byte b1;
        public byte b2;
        public byte b3;
        public byte b4;
        public byte[] data;
        public UInt32 timeStamp;

        public MidiEventKind EventKind
        {
            get 
            { 
                // System messages (0xF0–0xFF) are told apart by the whole byte. Channel messages
                // drop the channel, so 0x93 gives the same kind as 0x90.
                if ((b1&0xF0)==0xF0)
                    return (MidiEventKind)b1;
                return (MidiEventKind)(b1&0xF0);
            }

            set
            {
                // A kind whose bits include all of SysEx's bits replaces b1 whole. Any other kind
                // keeps the current channel nibble.
                if ((value & MidiEventKind.SysEx) == MidiEventKind.SysEx)
                    b1 = (byte) value;
                else
                    b1 = (byte) (((byte) value) | (b1 & 0x0F));
            }
        }

        public Boolean IsMidiClockMessage
        {
            get
            {
                // Covers 0xF1–0xF6 and 0xF8–0xFE. 0xF0, 0xF7 and 0xFF are excluded.
                return (b1 >= 0xF1 && b1 <= 0xF6) || (b1 >= 0xF8 && b1 <= 0xFE);
            }
        }

        public Int32 Channel
        {
            get
            {
                // Only 0x80–0xEF carry a channel; system messages give -1.
                if (b1 >= 0x80 && b1 < 0xF0)
                    return b1 & 0x0F;
                return -1;
            }
            set
            {
                // Keeps the kind nibble and ORs the value in. The value is not masked, so callers
                // pass 0–15.
                b1 = (byte) ((b1 & 0xF0) | value);
            }
        }

        public Int32 Controller
        {
            get
            {
                if (EventKind==MidiEventKind.Controller)
                {
                    return b2 & 0x7F;
                }
                return -1;
            }
            set
            {
                // Setting the kind first keeps the channel nibble. The setter for ControllerValue
                // below does not change the kind.
                EventKind = MidiEventKind.Controller;
                b2 = (byte)(value & 0x7F);
            }
        }

        public Int32 ControllerValue
        {
            get
            {
                if (EventKind == MidiEventKind.Controller)
                {
                    return b3 & 0x7F;
                }
                return -1;
            }
            set
            {
                b3 = (byte)(value & 0x7F);
            }
        }

        public Int32 NoteNumber
        {
            // Read and written whatever the kind is, with no -1 case.
            get { return b2 & 0x7F; }
            set { b2 = (byte)(value & 0x7F); }
        }

        public Int32 NoteVelocity
        {
            get { return b3 & 0x7F; }
            set { b3 = (byte)(value & 0x7F); }
        }

        public Int32 ProgramNumber
        {
            get
            {
                if (EventKind == MidiEventKind.ProgramChange)
                {
                    return b2 & 0x7F;
                }
                return -1;
            }
            set
            {
                EventKind = MidiEventKind.ProgramChange;
                b2 = (byte)(value & 0x7F);
            }
        }

        public Int32 PitchBend
        {
            // A 14-bit value with b2 as the low 7 bits and b3 as the high 7. For example, 8192
            // stores b2 = 0 and b3 = 64, and reads range from 0 to 16383.
            get { return (b3 & 0x7F) << 7 | (b2 & 0x7F); }
            set 
            { 
                EventKind = MidiEventKind.PitchBend;
                b2 = (byte)((value >> 0) & 0x7F);
                b3 = (byte)((value >> 7) & 0x7F);
            }
        }

        public Boolean IsNoteOn
        {
            get { return EventKind == MidiEventKind.NoteOn && NoteVelocity != 0; }
        }

        public Boolean IsNoteOff
        {
            // A note-on with velocity 0 also counts as note-off, which is the form MakeNoteOff
            // builds.
            get { return EventKind == MidiEventKind.NoteOff || (EventKind == MidiEventKind.NoteOn && NoteVelocity == 0); }
        }

        public Boolean IsController
        {
            get { return EventKind == MidiEventKind.Controller; }
        }

        public int ControllerNumber
        {
            get 
            {
                if (!IsController)
                    throw new InvalidOperationException("Not a CC event");
                // Unlike Controller, this throws for other kinds and returns b2 without masking.
                return b2;
            }
        }

        public static MidiEvent MakeNoteOn(Int32 channel, Int32 note, Int32 velocity, uint timeStamp = 0)
        {
            return new MidiEvent(timeStamp, (byte)(0x90 | (channel&0xf)), (byte)(note&0x7f), (byte)(velocity&0x7f), 0);
        }

        public static MidiEvent MakeAfterTouch(Int32 channel, Int32 note, Int32 velocity, uint timeStamp = 0)
        {
            return new MidiEvent(timeStamp, (byte)(0xA0 | (channel & 0xf)), (byte)(note & 0x7f), (byte)(velocity & 0x7f), 0);
        }

        public static MidiEvent MakeNoteOff(Int32 channel, Int32 note, uint timeStamp = 0)
        {
            // Produces a note-on kind with velocity 0, so EventKind reports NoteOn while IsNoteOff
            // is true.
            return MakeNoteOn(channel, note, 0, timeStamp);
        }

        public static MidiEvent MakeController(Int32 channel, Int32 controller, Int32 value, uint timeStamp = 0)
        {
            return new MidiEvent(timeStamp, (byte)(0xB0 | (channel & 0xf)), (byte)(controller & 0x7f), (byte)(value &0x7f), 0);
        }

        public static MidiEvent MakeProgramChange(Int32 channel, Int32 program, uint timeStamp = 0)
        {
            return new MidiEvent(timeStamp, (byte)(0xC0 | (channel & 0xf)), (byte)(program & 0x7f), 0, 0);
        }

        public static MidiEvent MakeSysex(byte[] data, uint timeStamp = 0)
        {
            MidiEvent e = new MidiEvent(timeStamp, 0xF0, 0, 0, 0);
            e.data = data;
            return e;
        }

        public static MidiEvent MakeGmMasterVolume(sbyte deviceId, Int16 volume)
        {
            // The 14-bit value is split into low and high 7-bit bytes. For example, 8192 gives low
            // 0x00 and high 0x40. The data array carries the whole message, including the 0xF0
            // start byte and the 0xF7 end byte.
            byte low = (byte)(volume & 0x7F);
            byte high = (byte)((volume >> 7) & 0x7F);
            return MidiEvent.MakeSysex(new byte[] { 0xF0, 0x7F, (byte)(deviceId & 0x7F), 0x04, 0x01, low, high, 0xf7 });
        }

        public static MidiEvent MakeGmMasterBalance(sbyte deviceId, Int16 balance)
        {
            byte low = (byte)(balance & 0x7F);
            byte high = (byte)((balance >> 7) & 0x7F);
            return MidiEvent.MakeSysex(new byte[] { 0xF0, 0x7F, (byte)(deviceId & 0x7F), 0x04, 0x02, low, high, 0xf7 });

        }

        public static MidiEvent MakePitchBend(Int32 channel, Int16 bend, uint timeStamp = 0)
        {
            // b1 starts at zero, so the PitchBend setter puts the kind into an empty status byte
            // and Channel then ORs in the channel. A negative bend such as -1 is masked to 0x7F in
            // both bytes, which reads back as 16383.
            return new MidiEvent()
            {
                timeStamp = timeStamp,
                PitchBend = bend,
                Channel = channel
            };
        }

        public static MidiEvent MakeChannelPressure(Int32 channel, Int32 pressure, uint timeStamp = 0)
        {
            return new MidiEvent(timeStamp, (byte)(0xD0 | (channel & 0xf)), (byte)(pressure & 0x7f), 0, 0);
        }

        public static MidiEvent MakeSongSelect(Int32 song, uint timeStamp = 0)
        {
            return new MidiEvent(timeStamp, 0xF3, (byte)(song & 0x7f), 0, 0);
        }

        public static string FormatBytes(byte[] array)
        {
            StringBuilder sb = new StringBuilder();
            int nMax = array.Length;
            // Prints at most 16 bytes as space-separated hex pairs and appends "..." when there
            // are more. A 20-byte array shows 16 pairs. A null array throws on Length.
            if (nMax > 0x10)
                nMax = 0x10;
            for (Int32 i=0; i<nMax; i++)
            {
                if (i > 0)
                    sb.Append(" ");
                sb.AppendFormat("{0:X2}", array[i]);
            }
            if (array.Length > 0x10)
                sb.AppendFormat("...");
            return sb.ToString();
        }

        public override string ToString()
        {
            switch (EventKind)
            {
                case MidiEventKind.NoteOn:
                    // Velocity 0 is shown as Note Off, matching IsNoteOff. Channels are shown
                    // 1-based, so channel 0 prints as 1.
                    if (NoteVelocity == 0)
                        return $"ch {Channel + 1,2} Note Off     {NoteNumber,3} {Utils.MusicalNote.Format(NoteNumber),4} @ {NoteVelocity,3}";
                    else
                        return $"ch {Channel + 1,2} Note On      {NoteNumber,3} {Utils.MusicalNote.Format(NoteNumber),4} @ {NoteVelocity,3}";
                case MidiEventKind.NoteOff:
                    return $"ch {Channel + 1,2} Note Off     {NoteNumber,3} {Utils.MusicalNote.Format(NoteNumber),4}";
                case MidiEventKind.AfterTouch:
                    return $"ch {Channel + 1,2} After-touch  {NoteNumber,3} {Utils.MusicalNote.Format(NoteNumber),4} @ {NoteVelocity,3}";
                case MidiEventKind.Controller:
                    return $"ch {Channel + 1,2} Controller   {Controller,3} = {ControllerValue,3}";
                case MidiEventKind.ProgramChange:
                    return $"ch {Channel + 1,2} Program      {ProgramNumber,3}";
                case MidiEventKind.ChannelPressure:
                    return $"ch {Channel + 1,2} ChPressure   {b2,3}";
                case MidiEventKind.PitchBend:
                    return $"ch {Channel + 1,2} Pitch bend   {PitchBend,3}";
                case MidiEventKind.SongSelect:
                    return $"song select        {b2,3}";
                case MidiEventKind.SysEx:
                    if (data != null)
                        return $"sysex[{data.Length}] {FormatBytes(data)}";
                    else
                        return $"sysex  null";
                default:
                    // Kinds with no case print the raw bytes in decimal.
                    return $"Other event: {b1} {b2} {b3} {b4}";
            }
        }



        /// <summary>
        /// Indexed directly by controller number. Unnamed numbers hold an empty string.
        /// </summary>
        private static string[] _ccNames = new string[]
        {
            "Bank Select (MSB)", // 0
            "Modulation (MSB)",
            "Breath Controller (MSB)",
            "",
            "Foot Controller (MSB)",
            "Portamento (MSB)", // 5
            "Data Entry (MSB)",
            "Volume (MSB)",
            "Balance (MSB)",
            "",
            "Pan (MSB)", // 10
            "Expression (MSB)",
            "Effect Controller 1 (MSB)",
            "Effect Controller 2 (MSB)",
            "",
            "",
            "General Purpose (MSB)", // 16
            "General Purpose (MSB)",
            "General Purpose (MSB)",
            "General Purpose (MSB)",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "Bank Select (LSB)", // 32
            "Modulation (LSB)",
            "Breath Controller (LSB)",
            "",
            "Foot Controller (LSB)",
            "Portamento (LSB)", // 37
            "Data Entry (LSB)",
            "Volume (LSB)",
            "Balance (LSB)",
            "",
            "Pan (LSB)", // 42
            "Expression (LSB)",
            "Effect Controller 1 (LSB)",
            "Effect Controller 2 (LSB)",
            "",
            "",
            "General Purpose (LSB)", // 48
            "General Purpose (LSB)",
            "General Purpose (LSB)",
            "General Purpose (LSB)",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "Damper Pedal", // 64
            "Portamento",
            "Sostenuto",
            "Soft Pedal",
            "Legato FootSwitch",
            "Hold 2", // 69
            "Sound Controller 1",
            "Sound Controller 2",
            "Sound Controller 3",
            "Sound Controller 4",
            "Sound Controller 5",
            "Sound Controller 6",
            "Sound Controller 7",
            "Sound Controller 8",
            "Sound Controller 9",
            "Sound Controller 10", // 79
            "General Purpose",
            "General Purpose",
            "General Purpose",
            "General Purpose",
            "Portamento", // 84
            "",
            "",
            "",
            "", 
            "",  //89
            "",
            "Effect 1 Depth",
            "Effect 2 Depth",
            "Effect 3 Depth",
            "Effect 4 Depth", // 94
            "Effect 5 Depth",
            "Data Increment",
            "Data Decrement",
            "NRPN Number (LSB)",
            "NRPN Number (MSB)", // 99
            "RPN Number (LSB)",
            "RPN Number (MSB)",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "All Sound Off", // 120
            "Reset All Controllers",
            "Local On/Off",
            "All Notes Off",
            "Omni Mode Off",
            "Omni Mode On",
            "Mono Mode",
            "Poly Mode"
        };

        public static string NameOfCC(int cc)
        {
            // Out-of-range numbers return null, while in-range unnamed numbers return an empty
            // string.
            if (cc < 0 || cc > 127)
                return null;
            return _ccNames[cc];
        }

    }
}
