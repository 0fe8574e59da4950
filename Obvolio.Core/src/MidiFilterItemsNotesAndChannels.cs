using System;
using System.Runtime.InteropServices;
using System.Text;
using Topten.JsonKit;
using System.Reflection;
using System.Collections.Concurrent;
using System.Linq;
using Obvolio.Utils;

namespace Obvolio.Core
{
    /// <summary>
    /// Curve that reshapes the value of one kind of event (note velocity, aftertouch, pitch bend,
    /// controllers, RPN/NRPN) from an input range onto an output range. The shape is given by Curve
    /// and Mode.
    /// </summary>
    public class MidiFilterItemVelocityCurve : MidiFilterItem
    {
        public MidiFilterItemVelocityCurve()
            : base(MidiFilterItemType.VelocityCurve)
        {
            // A mask of zero makes Description report the item as uninitialised. 0xffff sets the
            // low 16 bits, one per channel.
            ChannelMask = 0xffff;
            InputMin = 0;
            InputMax = 127;
            OutputMin = 0;
            OutputMax = 127;
            Mode = 0;
        }

        /// <summary>
        /// The numeric values of these members are stored in presets and used to index
        /// EventKindNames, so they must stay stable and in the same order as that array.
        /// </summary>
        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        public enum EventKinds
        {
            NotesAndAftertouch      = 0,        // Velocity and Aftertouch
            Notes                   = 1,        // Velocity only
            Aftertouch              = 2,        // Aftertouch only
            ChannelPressure         = 3,        // Non note-specific aftertouch
            PitchBend               = 4,
            Controller              = 5,
            FineController          = 6,
            RPNCoarse               = 7,
            RPNFine                 = 8,
            NRPNCoarse              = 9,
            NRPNFine                = 10,
            BlackNotesAndAftertouch = 11,
            BlackNotes              = 12,
            WhiteNotesAndAftertouch = 13,
            WhiteNotes              = 14,
        }

        /// <summary>
        /// Indexed by (int)EventKinds, so entry N must describe enum value N. An event kind outside
        /// 0..14 would throw in Description.
        /// </summary>
        public static string[] EventKindNames = new string[]
        {
            Translation.T("Note Velocity + After Touch"),
            Translation.T("Note Velocity"),
            Translation.T("After Touch"),
            Translation.T("Channel Pressure"),
            Translation.T("Pitch Bend"),
            Translation.T("Controller"),
            Translation.T("Fine Controller"),
            Translation.T("RPN Coarse"),
            Translation.T("RPN Fine"),
            Translation.T("NRPN Coarse"),
            Translation.T("NRPN Fine"),
            Translation.T("Black Note Velocity + A.T."),
            Translation.T("Black Note Velocity"),
            Translation.T("White Note Velocity + A.T."),
            Translation.T("White Note Velocity"),
        };

        uint _channelMask;
        int _inputMin;
        int _inputMax;
        int _outputMin;
        int _outputMax;
        float _curve;
        /// <summary>
        /// Becomes true the first time Curve is assigned and is never cleared. It lets the "curve2"
        /// value win over the legacy "curve" value.
        /// </summary>
        bool _newCurveSet;              // Flag tracks whether curve was changed

        [JsonAttribute("channelMask")]
        public uint ChannelMask
        {
            get
            {
                return _channelMask;
            }
            set
            {
                ModInvoke((int)InvokeID.ChannelMask, _channelMask = value);
            }
        }
        [JsonAttribute("inputMin")]
        public int InputMin
        {
            get
            {
                return _inputMin;
            }
            set
            {
                ModInvoke((int)InvokeID.InputMin, _inputMin = value);
            }
        }
        [JsonAttribute("inputMax")]
        public int InputMax
        {
            get
            {
                return _inputMax;
            }
            set
            {
                ModInvoke((int)InvokeID.InputMax, _inputMax = value);
            }
        }
        [JsonAttribute("outputMin")]
        public int OutputMin
        {
            get
            {
                return _outputMin;
            }
            set
            {
                ModInvoke((int)InvokeID.OutputMin, _outputMin = value);
            }
        }
        [JsonAttribute("outputMax")]
        public int OutputMax
        {
            get
            {
                return _outputMax;
            }
            set
            {
                ModInvoke((int)InvokeID.OutputMax, _outputMax = value);
            }
        }
        [JsonAttribute("curve")]
        public float CurveWrong
        {
            get
            {
                return -_curve;
            }
            set
            {
                // Once Curve has been assigned, later assignments through the legacy "curve" key
                // are ignored, so a preset holding both keys keeps the "curve2" value whichever
                // key is read first.
                if (!_newCurveSet)
                { 
                    ModInvoke((int)InvokeID.Curve, _curve = -value);
                }
            }
        }

        // This is the correct sign of the curve, older version presets would have it reversed
        [JsonAttribute("curve2")]
        public float Curve
        {
            get
            {
                return _curve;
            }
            set
            {
                ModInvoke((int)InvokeID.Curve, _curve = value);
                // Set after forwarding the value so that any later legacy "curve" assignment is
                // skipped.
                _newCurveSet = true;
            }
        }

        [JsonAttribute("mode")]
        public int Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                ModInvoke((int)InvokeID.Mode, _mode = value);
            }
        }

        int _mode;

        /// <summary>
        /// Returns the range of numbers for the controller of a given event kind
        /// </summary>
        /// <returns>128 for regular controllers, 32 for fine controllers, 16384 for RPN/NRPN, zero if not a controller</returns>
        public static int GetEventControllerNumberRange(EventKinds eventKind)
        {
            switch (eventKind)
            {
                case EventKinds.Controller:
                    return 128;

                case EventKinds.FineController:
                    return 32;

                case EventKinds.RPNCoarse:
                case EventKinds.RPNFine:
                case EventKinds.NRPNCoarse:
                case EventKinds.NRPNFine:
                    return 16384;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// 14-bit kinds return 16384 values (0..16383) and every other kind returns 128 values
        /// (0..127).
        /// </summary>
        public static int GetValueRange(EventKinds eventKind)
        {
            switch (eventKind)
            {
                case EventKinds.PitchBend:
                case EventKinds.FineController:
                case EventKinds.RPNFine:
                case EventKinds.NRPNFine:
                    return 16384;

                default:
                    return 128;
            }
        }

        EventKinds _eventKind;
        int _eventController;

        /// <summary>
        /// The kind of event
        /// </summary>
        [JsonAttribute("eventKind")]
        public EventKinds EventKind
        {
            get
            {
                return _eventKind;
            }
            set
            {
                // This uses Invoke rather than ModInvoke, unlike the range and curve settings.
                Invoke((int)InvokeID.SetEventKind, (int)(_eventKind = value));
            }
        }

        /// <summary>
        /// The controller number for events of kind 'Controller'
        /// </summary>
        [JsonAttribute("eventController")]
        public int EventController
        {
            get
            {
                return _eventController;
            }
            set
            {
                Invoke((int)InvokeID.SetEventController, _eventController = value);
            }
        }

        /// <summary>
        /// An approximation of the output value for value x
        /// </summary>
        /// <param name="x">The value from the MIDI event mapped to the range 0..1</param>
        public double GetCurve(double x)
        {
            return ConvertDouble(28, x);
        }

        public override string Description
        {
            get
            {
                if (_channelMask == 0)
                    return Translation.T("Uninitialised Velocity/Controller Curve");

                StringBuilder s = new StringBuilder();
                // Indexing by the raw enum value throws if _eventKind lies outside the names
                // table.
                s.Append("Curve " + EventKindNames[(int)_eventKind]);
                // Only controller-style kinds carry a controller number, so it is shown just for
                // kinds with a non-zero number range.
                if (GetEventControllerNumberRange(_eventKind) > 0)
                {
                    s.Append(" #");
                    s.Append(_eventController.ToString());
                }

                int valueRange = GetValueRange(_eventKind);
                // The ranges are shown only when they differ from the full value range of the
                // event kind. For example, Controller is compared against 0 and 128.
                if (_inputMin != 0 || _inputMax != valueRange || _outputMin != 0 || _outputMax != valueRange)
                {
                    s.AppendFormat(Translation.T(" {0}/{1} -> {2}/{3}, curve"), _inputMin, _inputMax, _outputMin, _outputMax);
                }

                s.AppendFormat(" {0:N2}", _curve);

                // Magnitudes below 0.01 are reported as neutral whatever the mode, so "neutral"
                // takes priority over "enhance". Otherwise a positive curve reads as "expand" and
                // a negative one as "compress".
                if (Math.Abs(_curve) < 0.01)
                    s.Append(Translation.T(" (neutral)"));

                else if (_mode == 1)
                    s.Append(Translation.T(" (enhance)"));

                else
                    s.Append(_curve > 0 ? Translation.T(" (expand)") : Translation.T(" (compress)"));

                s.AppendFormat(Translation.T(" on {0}"), FormatChannelMask(_channelMask));
                return s.ToString();
            }
        }

    }

    /// <summary>
    /// Moves events from the source channels to the target channels. A target mask of zero
    /// suppresses the source channels instead.
    /// </summary>
    public class MidiFilterItemChannelMap : MidiFilterItem
    {
        public MidiFilterItemChannelMap()
            : base(MidiFilterItemType.ChannelMap)
        {
            // Both masks start at zero, so a new item describes itself as uninitialised until
            // source channels are chosen.
            SourceChannels = 0;
            TargetChannels = 0;
        }

        /// <summary>
        /// SourceChannels - mask of one or more source channels
        /// </summary>
        [JsonAttribute("sourceChannels")]
        public uint SourceChannels
        {
            get
            {
                return _sourceChannels;
            }
            set
            {
                ModInvoke((int)InvokeID.SourceChannels, _sourceChannels = value);
            }
        }

        /// <summary>
        /// TargetChannels - mask of one or more target channels, zero to disable output
        /// </summary>
        [JsonAttribute("targetChannels")]
        public uint TargetChannels
        {
            get
            {
                return _targetChannels;
            }
            set
            {
                ModInvoke((int)InvokeID.TargetChannels, _targetChannels = value);
            }
        }

        uint _sourceChannels;
        uint _targetChannels;

        public override string Description
        {
            get
            {
                if (_sourceChannels == 0)
                    return Translation.T("Uninitialized Channel Map");

                // A zero target mask means the source channels produce no output, and the
                // description says so.
                if (_targetChannels == 0)
                    return string.Format(Translation.T("Suppress {0}"), FormatChannelMask(_sourceChannels));

                return string.Format(Translation.T("Reassign {0} to {1}"), FormatChannelMask(_sourceChannels), FormatChannelMask(_targetChannels));
            }
        }
    }


    /// <summary>
    /// Passes only the channels in the source mask. The default mask of 1 selects the first channel
    /// only.
    /// </summary>
    public class MidiFilterItemChannelSelect : MidiFilterItem
    {
        public MidiFilterItemChannelSelect()
            : base(MidiFilterItemType.ChannelSelect)
        {
            this.SourceChannels = 1;
        }

        /// <summary>
        /// SourceChannels - mask of one or more source channels
        /// </summary>
        [JsonAttribute("sourceChannels")]
        public uint SourceChannels
        {
            get
            {
                return _sourceChannels;
            }
            set
            {
                ModInvoke((int)InvokeID.SourceChannels, _sourceChannels = value);
            }
        }

        uint _sourceChannels;

        public override string Description
        {
            get
            {
                if (_sourceChannels == 0)
                    return Translation.T("Uninitialized Channel Select");

                return string.Format(Translation.T("Select {0}"), FormatChannelMask(_sourceChannels));
            }
        }
    }

    /// <summary>
    /// This filter item is used to transpose notes within a specific range with a specific MIDI channel mask.
    /// The note range specifies the notes that will be translated
    /// The MIDI channel mask limits the input MIDI notes to a specific channel/device combination
    /// The transposition is applied by changing the pitch of notes and adjusting the channel if required.
    /// So for example, you could transpose 
    ///     "All notes on Channel 1"
    /// up by 1 semitone and assign to channel 2 if channel isn't already channel 2
    /// If a channel re-assignment occurs, a channel map item is output to suppress note events on the previous channel
    /// </summary>
    public class MidiFilterItemTranspose : MidiFilterItem
    {
        public MidiFilterItemTranspose()
            : base(MidiFilterItemType.Transpose)
        {
            ChannelMask = 0xffff;
            KeyRangeMin = 0;
            KeyRangeMax = 127;
            Transpose = 0;
            // -1 leaves notes on their input channel. Values 0 and above are 0-based channel
            // indices.
            NewChannel = -1;
        }

        /// <summary>
        /// ChannelMask - The channels that should be translated.  This allows for selecting specific channels
        /// on specific devices by crafting the mask suitably.  
        /// </summary>
        [JsonAttribute("channelMask")]
        public uint ChannelMask
        {
            get
            {
                return _channelMask;
            }
            set
            {
                ModInvoke((int)InvokeID.ChannelMask, _channelMask = value);
            }
        }

        /// <summary>
        /// KeyRangeMin - The lower limit for the key range that should be translated
        /// </summary>
        [JsonAttribute("keyRangeMin")]
        public int KeyRangeMin
        {
            get
            {
                return _keyRangeMin;
            }
            set
            {
                ModInvoke((int)InvokeID.KeyRangeMin, _keyRangeMin = value);
            }
        }


        /// <summary>
        /// KeyRangeMax - The upper limit for the key range that should be translated
        /// </summary>
        [JsonAttribute("keyRangeMax")]
        public int KeyRangeMax
        {
            get
            {
                return _keyRangeMax;
            }
            set
            {
                ModInvoke((int)InvokeID.KeyRangeMax, _keyRangeMax = value);
            }
        }

        /// <summary>
        /// Positive or negative value in semitones that notes should be transposed
        /// </summary>
        [JsonAttribute("transpose")]
        public int Transpose
        {
            get
            {
                return _transpose;
            }
            set
            {
                ModInvoke((int)InvokeID.Transpose, _transpose = value);
            }
        }

        /// <summary>
        /// The new channel that notes should be assigned to, 0-based, -1 means allow default assignment to input channel
        /// </summary>
        [JsonAttribute("newChannel")]
        public int NewChannel
        {
            get
            {
                return _newChannel;
            }
            set
            {
                ModInvoke((int)InvokeID.NewChannel, _newChannel = value);
            }
        }

        uint _channelMask;
        int _keyRangeMin;
        int _keyRangeMax;
        int _transpose;
        int _newChannel;

        public override string Description
        {
            get
            {
                if (_channelMask == 0)
                    return Translation.T("Uninitialised Transpose");

                StringBuilder s = new StringBuilder();
                s.Append(Translation.T("Transpose "));
                // The full MIDI range 0..127 is described as "all notes" and any other range shows
                // its end notes.
                if (_keyRangeMin == 0 && _keyRangeMax == 127)
                    s.Append(Translation.T("all notes on "));
                else
                    s.AppendFormat(Translation.T("{0} to {1} on "), MusicalNote.Format(_keyRangeMin), MusicalNote.Format(_keyRangeMax));

                s.Append(FormatChannelMask(_channelMask));
                if (_transpose != 0)
                {
                    s.Append(" ");
                    s.Append(MusicalInterval.FormatLong(_transpose));
                }
                if (_newChannel >= 0)
                {
                    // Shown 1-based, so a stored value of 1 reads as "channel 2".
                    s.AppendFormat(Translation.T(" and change to channel {0}"), _newChannel + 1);
                }

                return s.ToString();
            }
        }
    }

    /// <summary>
    /// This filter item is used to split a keyboard range into lower/upper parts.
    /// </summary>
    public class MidiFilterItemSplit : MidiFilterItem
    {
        public MidiFilterItemSplit()
            : base(MidiFilterItemType.Split)
        {
            ChannelMask = 0xffff;
            // Note 60 is the lowest note of the upper part by default. The upper part is sent to
            // 0-based channel 1 and the lower part to channel 0.
            SplitPoint = 60;
            UpperChannel = 1;
            LowerChannel = 0;
            UpperTranspose = 0;
            LowerTranspose = 0;
            NotesOnly = false;
        }

        /// <summary>
        /// ChannelMask - The channels that should be translated.  This allows for selecting specific channels
        /// on specific devices by crafting the mask suitably.  
        /// </summary>
        [JsonAttribute("channelMask")]
        public uint ChannelMask
        {
            get
            {
                return _channelMask;
            }
            set
            {
                ModInvoke((int)InvokeID.ChannelMask, _channelMask = value);
            }
        }

        /// <summary>
        /// SplitPoint - the lowest note in the upper range
        /// </summary>
        [JsonAttribute("splitPoint")]
        public int SplitPoint
        {
            get
            {
                return _splitPoint;
            }
            set
            {
                ModInvoke((int)InvokeID.SplitPoint, _splitPoint = value);
            }
        }


        /// <summary>
        /// LowerChannel - the new channel that notes the lower range should be assigned to, 0-based, -1 means allow default assignment to input channel
        /// </summary>
        [JsonAttribute("lowerChannel")]
        public int LowerChannel
        {
            get
            {
                return _lowerChannel;
            }
            set
            {
                ModInvoke((int)InvokeID.LowerChannel, _lowerChannel = value);
            }
        }

        /// <summary>
        /// UpperChannel - the new channel that notes on the upper range should be assigned to, 0-based, -1 means allow default assignment to input channel
        /// </summary>
        [JsonAttribute("upperChannel")]
        public int UpperChannel
        {
            get
            {
                return _upperChannel;
            }
            set
            {
                ModInvoke((int)InvokeID.UpperChannel, _upperChannel = value);
            }
        }

        /// <summary>
        /// UpperTranspose - Positive or negative value in semitones that notes should be transposed, 0 for unchanged
        /// </summary>
        [JsonAttribute("upperTranspose")]
        public int UpperTranspose
        {
            get
            {
                return _upperTranspose;
            }
            set
            {
                ModInvoke((int)InvokeID.UpperTranspose, _upperTranspose = value);
            }
        }

        /// <summary>
        /// LowerTranspose - Positive or negative value in semitones that notes should be transposed, 0 for unchanged
        /// </summary>
        [JsonAttribute("lowerTranspose")]
        public int LowerTranspose
        {
            get
            {
                return _lowerTranspose;
            }
            set
            {
                ModInvoke((int)InvokeID.LowerTranspose, _lowerTranspose = value);
            }
        }


        /// <summary>
        /// NotesOnly - True to filter note on/off events only, false to filter all channel events
        /// </summary>
        [JsonAttribute("notesOnly")]
        public bool NotesOnly
        {
            get
            {
                return _notesOnly;
            }
            set
            {
                ModInvoke((int)InvokeID.NotesOnly, _notesOnly = value);
            }
        }

        uint _channelMask;
        int _splitPoint;
        int _lowerChannel;
        int _upperChannel;
        int _upperTranspose;
        int _lowerTranspose;
        bool _notesOnly;

        public override string Description
        {
            get
            {
                if (_channelMask == 0)
                    return Translation.T("Uninitialised Keyboard Split");

                return string.Format(Translation.T("Split keyboard on {0} at {1} to channels {2} and {3}"),
                        FormatChannelMask(_channelMask),
                        MusicalNote.Format(_splitPoint),
                        _lowerChannel >= 0 ? (_lowerChannel + 1).ToString() : Translation.T("same"),
                        _upperChannel >= 0 ? (_upperChannel + 1).ToString() : Translation.T("same"));
            }
        }
    }

    /// <summary>
    /// This filter item provides a way of limiting notes to a particular key range and optionally
    /// changing the channel of those that pass through to the specified key range
    /// </summary>
    public class MidiFilterItemKeyRange : MidiFilterItem
    {
        public MidiFilterItemKeyRange()
            : base(MidiFilterItemType.KeyRange)
        {
            ChannelMask = 0xffff;
            KeyRangeLow = 60;
            KeyRangeHigh = 84;
            NewChannel = -1;
            Transpose = 0;
            NotesOnly = false;
            // By default, notes outside KeyRangeLow..KeyRangeHigh are suppressed rather than
            // passed through unchanged.
            SuppressOutOfRangeNotes = true;
            PassthroughOriginalEvent = false;
        }

        /// <summary>
        /// ChannelMask - The channels that should be processed.
        /// </summary>
        [JsonAttribute("channelMask")]
        public uint ChannelMask
        {
            get
            {
                return _channelMask;
            }
            set
            {
                ModInvoke((int)InvokeID.ChannelMask, _channelMask = value);
            }
        }

        /// <summary>
        /// KeyRangeLow 
        /// </summary>
        [JsonAttribute("keyRangeLow")]
        public int KeyRangeLow
        {
            get
            {
                return _keyRangeLow;
            }
            set
            {
                ModInvoke((int)InvokeID.KeyRangeLow, _keyRangeLow = value);
            }
        }


        /// <summary>
        /// KeyRangeHigh 
        /// </summary>
        [JsonAttribute("keyRangeHigh")]
        public int KeyRangeHigh
        {
            get
            {
                return _keyRangeHigh;
            }
            set
            {
                ModInvoke((int)InvokeID.KeyRangeHigh, _keyRangeHigh = value);
            }
        }

        /// <summary>
        /// The new channel that notes should be assigned to, 0-based, -1 means allow default assignment to input channel
        /// </summary>
        [JsonAttribute("newChannel")]
        public int NewChannel
        {
            get
            {
                return _newChannel;
            }
            set
            {
                ModInvoke((int)InvokeID.NewChannel, _newChannel = value);
            }
        }


        /// <summary>
        /// Positive or negative value in semitones that notes should be transposed
        /// </summary>
        [JsonAttribute("transpose")]
        public int Transpose
        {
            get
            {
                return _transpose;
            }
            set
            {
                ModInvoke((int)InvokeID.Transpose, _transpose = value);
            }
        }

        /// <summary>
        /// NotesOnly - True to filter note on/off events only, false to filter all channel events
        /// </summary>
        [JsonAttribute("notesOnly")]
        public bool NotesOnly
        {
            get
            {
                return _notesOnly;
            }
            set
            {
                ModInvoke((int)InvokeID.NotesOnly, _notesOnly = value);
            }
        }

        /// <summary>
        /// Whether to suppress out-of-range notes
        /// </summary>
        [JsonAttribute("suppressOutOfRangeNotes")]
        public bool SuppressOutOfRangeNotes
        {
            get
            {
                return _suppressOutOfRangeNotes;
            }
            set
            {
                ModInvoke((int)InvokeID.SuppressOutOfRangeNotes, _suppressOutOfRangeNotes = value);
            }
        }

        /// <summary>
        /// Whether to output an unfiltered copy of the original in addition to tranposed events
        /// </summary>
        /// <remarks>
        /// When transposing and re-assinging channel, in a situation where we want to send just one instance
        /// of a keyboard note to a second synth, this option should be false (which is the default).  The initial
        /// note to pass this transpose filter is output first and then the rest of the chain processing and 
        /// channel assignments the results of the operations appended before that output.
        /// </remarks>
        [JsonAttribute("passthroughOriginalEvent")]
        public bool PassthroughOriginalEvent
        {
            get
            {
                return _passthroughOriginalEvent;
            }
            set
            {
                ModInvoke((int)InvokeID.PassthroughOriginalEvent, _passthroughOriginalEvent = value);
            }
        }

        uint _channelMask;
        int _keyRangeLow;
        int _keyRangeHigh;
        int _newChannel;
        int _transpose;
        bool _notesOnly;
        bool _suppressOutOfRangeNotes;
        bool _passthroughOriginalEvent;

        public override string Description
        {
            get
            {
                if (_channelMask == 0)
                    return Translation.T("Uninitialised key range");

                StringBuilder s = new StringBuilder();
                s.AppendFormat(Translation.T("Key range {0} - {1} on {2}"), MusicalNote.Format(_keyRangeLow), MusicalNote.Format(_keyRangeHigh), FormatChannelMask(_channelMask));

                if (_transpose != 0)
                {
                    s.AppendFormat(Translation.T(" transpose {0}"), MusicalInterval.FormatShort(_transpose, ""));
                }

                if (_notesOnly)
                    s.Append(Translation.T(", notes only"));
                if (_suppressOutOfRangeNotes)
                    s.Append(Translation.T(", suppress"));
                if (_passthroughOriginalEvent)
                    s.Append(Translation.T(", passthrough"));
                // The comparison is against the whole mask, so a new channel is hidden only when
                // the mask selects exactly that one channel. For example, _newChannel 1 with mask
                // 0x2 is hidden, but with mask 0xffff it is shown.
                if (_newChannel >= 0 && ((1 << _newChannel) != _channelMask))     // If new channel is the same don't show it
                {
                    s.AppendFormat(Translation.T(", send to channel {0}"), _newChannel + 1);
                }

                return s.ToString();
            }
        }
    }


    /// <summary>
    /// This filter item provides a way of adjusting or scaling the velocity of notes, or suppressing notes
    /// outsize a specific velocity range.
    /// </summary>
    public class MidiFilterItemVelocityGate : MidiFilterItem
    {
        public MidiFilterItemVelocityGate()
            : base(MidiFilterItemType.VelocityGate)
        {
            ChannelMask = 0xffff;
            VelocityMin = 0;
            VelocityMax = 127;
            NewChannel = -1;
            VelocityDelta = 0;
            NotesOnly = false;
            SuppressOutOfRangeNotes = false;
            PassthroughOriginalEvent = false;
        }

        /// <summary>
        /// ChannelMask - The channels that should be processed.
        /// </summary>
        [JsonAttribute("channelMask")]
        public uint ChannelMask
        {
            get
            {
                return _channelMask;
            }
            set
            {
                ModInvoke((int)InvokeID.ChannelMask, _channelMask = value);
            }
        }

        /// <summary>
        /// VelocityMin
        /// </summary>
        [JsonAttribute("velocityMin")]
        public int VelocityMin
        {
            get
            {
                return _velocityMin;
            }
            set
            {
                ModInvoke((int)InvokeID.VelocityMin, _velocityMin = value);
            }
        }


        /// <summary>
        /// VelocityMax
        /// </summary>
        [JsonAttribute("velocityMax")]
        public int VelocityMax
        {
            get
            {
                return _velocityMax;
            }
            set
            {
                ModInvoke((int)InvokeID.VelocityMax, _velocityMax = value);
            }
        }

        /// <summary>
        /// The new channel that notes should be assigned to, 0-based, -1 means allow default assignment to input channel
        /// </summary>
        [JsonAttribute("newChannel")]
        public int NewChannel
        {
            get
            {
                return _newChannel;
            }
            set
            {
                ModInvoke((int)InvokeID.NewChannel, _newChannel = value);
            }
        }


        /// <summary>
        /// Positive or negative value to adjust velocity
        /// </summary>
        [JsonAttribute("velocityDelta")]
        public int VelocityDelta
        {
            get
            {
                return _velocityDelta;
            }
            set
            {
                ModInvoke((int)InvokeID.VelocityDelta, _velocityDelta = value);
            }
        }

        /// <summary>
        /// NotesOnly - True to filter note on/off events only, false to filter all channel events
        /// </summary>
        [JsonAttribute("notesOnly")]
        public bool NotesOnly
        {
            get
            {
                return _notesOnly;
            }
            set
            {
                ModInvoke((int)InvokeID.NotesOnly, _notesOnly = value);
            }
        }

        /// <summary>
        /// Whether to suppress out-of-range notes
        /// </summary>
        [JsonAttribute("suppressOutOfRangeNotes")]
        public bool SuppressOutOfRangeNotes
        {
            get
            {
                return _suppressOutOfRangeNotes;
            }
            set
            {
                ModInvoke((int)InvokeID.SuppressOutOfRangeNotes, _suppressOutOfRangeNotes = value);
            }
        }

        /// <summary>
        /// Whether to output an unfiltered copy of the original in addition to filtered events
        /// </summary>
        [JsonAttribute("passthroughOriginalEvent")]
        public bool PassthroughOriginalEvent
        {
            get
            {
                return _passthroughOriginalEvent;
            }
            set
            {
                ModInvoke((int)InvokeID.PassthroughOriginalEvent, _passthroughOriginalEvent = value);
            }
        }

        uint _channelMask;
        int _velocityMin;
        int _velocityMax;
        int _newChannel;
        int _velocityDelta;
        bool _notesOnly;
        bool _suppressOutOfRangeNotes;
        bool _passthroughOriginalEvent;

        public override string Description
        {
            get
            {
                if (_channelMask == 0)
                    return Translation.T("Uninitialised velocity gate");

                StringBuilder s = new StringBuilder();
                s.AppendFormat(Translation.T("Velocity gate {0}-{1}"), _velocityMin, _velocityMax);
                // A positive delta gets an explicit "+", a negative one already carries its "-",
                // and zero is left out.
                if (_velocityDelta > 0)
                    s.AppendFormat(" +{0}", _velocityDelta);
                else if (_velocityDelta < 0)
                    s.AppendFormat(" {0}", _velocityDelta);

                s.AppendFormat(Translation.T(" on {0}"), FormatChannelMask(_channelMask));

                if (_notesOnly)
                    s.Append(Translation.T(", notes only"));
                if (_suppressOutOfRangeNotes)
                    s.Append(Translation.T(", suppress"));
                if (_passthroughOriginalEvent)
                    s.Append(Translation.T(", passthrough"));

                // As in the key range item, the channel is hidden only when the mask holds that
                // single channel.
                if (_newChannel >= 0 && ((1 << _newChannel) != _channelMask))     // If new channel is the same don't show it
                {
                    s.AppendFormat(Translation.T(", send to channel {0}"), _newChannel + 1);
                }

                return s.ToString();
            }
        }
    }


    /// <summary>
    /// This filter item provides a way of scaling note velocities across a key range, ramping
    /// from one scale factor at the lowest key to another at the highest key
    /// </summary>
    public class MidiFilterItemPitchedVelocityRamp : MidiFilterItem
    {
        public MidiFilterItemPitchedVelocityRamp()
            : base(MidiFilterItemType.PitchedVelocityRamp)
        {
            ChannelMask = 0xffff;
            KeyRangeMin = 0;
            KeyRangeMax = 127;
            // Scale factors of 1 at both ends leave velocities unchanged.
            VelocityScaleMax = 1;
            VelocityScaleMin = 1;
            AdjustNotesAbove = true;
            AdjustNotesBelow = true;
        }

        /// <summary>
        /// ChannelMask - The channels that should be processed.
        /// </summary>
        [JsonAttribute("channelMask")]
        public uint ChannelMask
        {
            get
            {
                return _channelMask;
            }
            set
            {
                ModInvoke((int)InvokeID.ChannelMask, _channelMask = value);
            }
        }

        /// <summary>
        /// KeyRangeMin 
        /// </summary>
        [JsonAttribute("keyRangeMin")]
        public int KeyRangeMin
        {
            get
            {
                return _keyRangeMin;
            }
            set
            {
                ModInvoke((int)InvokeID.KeyRangeMin, _keyRangeMin = value);
            }
        }


        /// <summary>
        /// KeyRangeMax 
        /// </summary>
        [JsonAttribute("keyRangeMax")]
        public int KeyRangeMax
        {
            get
            {
                return _keyRangeMax;
            }
            set
            {
                ModInvoke((int)InvokeID.KeyRangeMax, _keyRangeMax = value);
            }
        }

        /// <summary>
        /// VelocityScaleMin
        /// </summary>
        [JsonAttribute("velocityScaleMin")]
        public double VelocityScaleMin
        {
            get
            {
                return _velocityScaleMin;
            }
            set
            {
                ModInvoke((int)InvokeID.VelocityScaleMin, _velocityScaleMin = value);
            }
        }

        /// <summary>
        /// VelocityScaleMax
        /// </summary>
        [JsonAttribute("velocityScaleMax")]
        public double VelocityScaleMax
        {
            get
            {
                return _velocityScaleMax;
            }
            set
            {
                ModInvoke((int)InvokeID.VelocityScaleMax, _velocityScaleMax = value);
            }
        }

        /// <summary>
        /// Whether to adjust notes above KeyRangeMax
        /// </summary>
        [JsonAttribute("adjustNotesAbove")]
        public bool AdjustNotesAbove
        {
            get
            {
                return _adjustNotesAbove;
            }
            set
            {
                ModInvoke((int)InvokeID.AdjustNotesAbove, _adjustNotesAbove = value);
            }
        }


        /// <summary>
        /// Whether to adjust notes below KeyRangeMin
        /// </summary>
        [JsonAttribute("adjustNotesBelow")]
        public bool AdjustNotesBelow
        {
            get
            {
                return _adjustNotesBelow;
            }
            set
            {
                ModInvoke((int)InvokeID.AdjustNotesBelow, _adjustNotesBelow = value);
            }
        }

        uint _channelMask;
        int _keyRangeMin;
        int _keyRangeMax;
        double _velocityScaleMin;
        double _velocityScaleMax;
        bool _adjustNotesAbove;
        bool _adjustNotesBelow;

        public override string Description
        {
            get
            {
                if (_channelMask == 0)
                    return Translation.T("Uninitialised velocity ramp");

                // The scale factors are printed as percentages, so 0.5 shows as 50.00. "<" and ">"
                // mark that notes below or above the range are adjusted as well.
                return string.Format(Translation.T("Pitched velocity ramp {0}{1} - {2}{3} by {4:N2} - {5:N2} on {6}"), _adjustNotesBelow ? "<" : "", MusicalNote.Format(_keyRangeMin), MusicalNote.Format(_keyRangeMax), _adjustNotesAbove ? ">" : "", _velocityScaleMin * 100, _velocityScaleMax * 100, FormatChannelMask(_channelMask));
            }
        }
    }

    /// <summary>
    /// This filter item provides a way of turning notes into controller values or controller changes
    /// </summary>
    /// <remarks>
    /// Eg: This allows a drum pad note to be mapped to a button on a mixer app or opening and closing loop points
    /// on an audio looper.
    /// </remarks>
    public class MidiFilterItemNoteAsController : MidiFilterItem
    {
        public MidiFilterItemNoteAsController()
            : base(MidiFilterItemType.NoteAsController)
        {
            ChannelMask = 0xffff;
            Mode = NoteMode.Variable;
            // -1 means no modifier controller. Any non-negative value is treated as a controller
            // number.
            ModifierController = -1;
            NoteMin = 48;
            NoteMax = 72;
            TargetController = 0;
            TargetChannel = -1;
            MaxValue = 127;
            MinValue = 0;
        }

        /// <summary>
        /// ChannelMask - The channels that should be converted
        /// </summary>
        [JsonAttribute("channelMask")]
        public uint ChannelMask
        {
            get
            {
                return _channelMask;
            }
            set
            {
                ModInvoke((int)InvokeID.ChannelMask, _channelMask = value);
            }
        }

        /// <summary>
        /// Mode 
        /// </summary>
        [JsonAttribute("mode")]
        public NoteMode Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                // The enum travels to the engine as its integer value, 0 for Variable and 1 for
                // Buttons.
                ModInvoke((int)InvokeID.Mode, (int)(_mode = value));
            }
        }

        /// <summary>
        /// If non-negative, specifies a modifier controller
        /// </summary>
        [JsonAttribute("modifierController")]
        public int ModifierController
        {
            get
            {
                return _modifierController;
            }
            set
            {
                ModInvoke((int)InvokeID.ModifierController, _modifierController = value);
            }
        }

        /// <summary>
        /// NoteMin
        /// </summary>
        [JsonAttribute("noteMin")]
        public int NoteMin
        {
            get
            {
                return _noteMin;
            }
            set
            {
                ModInvoke((int)InvokeID.NoteMin, _noteMin = value);
            }
        }


        /// <summary>
        /// NoteMax 
        /// </summary>
        [JsonAttribute("noteMax")]
        public int NoteMax
        {
            get
            {
                return _noteMax;
            }
            set
            {
                ModInvoke((int)InvokeID.NoteMax, _noteMax = value);
            }
        }

        /// <summary>
        /// For variable mode, then TargetController specifies the controller number to output
        /// For button mode, then TargetController specifies the controller to assign to the first note in NoteMin/NoteMax
        /// </summary>
        [JsonAttribute("targetController")]
        public int TargetController
        {
            get
            {
                return _targetController;
            }
            set
            {
                ModInvoke((int)InvokeID.TargetController, _targetController = value);
            }
        }

        /// <summary>
        /// The new channel that notes should be assigned to, 0-based, -1 means allow default assignment to input channel
        /// </summary>
        [JsonAttribute("targetChannel")]
        public int TargetChannel
        {
            get
            {
                return _targetChannel;
            }
            set
            {
                ModInvoke((int)InvokeID.TargetChannel, _targetChannel = value);
            }
        }


        /// <summary>
        /// MinValue
        /// </summary>
        [JsonAttribute("minValue")]
        public int MinValue
        {
            get
            {
                return _minValue;
            }
            set
            {
                ModInvoke((int)InvokeID.MinValue, _minValue = value);
            }
        }

        /// <summary>
        /// MaxValue
        /// </summary>
        [JsonAttribute("maxValue")]
        public int MaxValue
        {
            get
            {
                return _maxValue;
            }
            set
            {
                ModInvoke((int)InvokeID.MaxValue, _maxValue = value);
            }
        }

        /// <summary>
        /// The numeric values are stored in presets and sent to the engine as integers, so they
        /// must not change.
        /// </summary>
        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        public enum NoteMode
        {
            /// <summary>
            /// In variable mode a range of notes is mapped to a single controller
            ///   eg: Notes 115-120 -> Controller 20
            /// The velocity of the triggering note is mapped to the specified maximum and minimum values (see Min/MaxValue)
            /// </summary>
            Variable = 0,
            /// <summary>
            /// In button mode, a range of notes is mapped to a range of  controllers
            ///   eg: Notes 60-64 -> Controllers 10-14           60->10, 61->11, 62->12, 63->13, 64->14
            /// The velocity of the triggering note is mapped to the specified maximum and minimum values (see Min/MaxValue)
            /// </summary>
            Buttons = 1,
        }

        uint _channelMask;
        NoteMode _mode;
        int _modifierController;
        int _noteMin;
        int _noteMax;
        int _targetController;
        int _targetChannel;
        int _minValue;
        int _maxValue;

        public override string Description
        {
            get
            {
                // A negative target controller counts as uninitialised, just like an empty channel
                // mask.
                if (_channelMask == 0 || _targetController < 0)
                    return Translation.T("Uninitialized Note to Controller Assignment");

                if (_noteMin > _noteMax)
                    return Translation.T("ERR: Min/max note numbers out of order");

                // In Variable mode a range of notes spreads over one controller, so a range of one
                // note is rejected. Buttons mode allows it.
                if (_noteMin == _noteMax && _mode == NoteMode.Variable)
                    return Translation.T("ERR: Min/max note numbers can't be equal");

                string modifier = _modifierController >= 0 ? string.Format(Translation.T(" with controller {0}"), _modifierController) : "";

                string note = MusicalNote.Format(_noteMin);
                if (_noteMax != _noteMin)
                    note += "-" + MusicalNote.Format(_noteMax);

                string target;
                if (_mode == NoteMode.Variable)
                {
                    target = string.Format(Translation.T("controller {0}"), _targetController);
                }
                else
                {
                    // In Buttons mode there is one controller per note in the range, inclusive.
                    // For example, notes 60..64 give 5 controllers. The reversed-order branch
                    // cannot be reached here because out-of-order ranges have already returned.
                    int targetCount;
                    if (_noteMin < _noteMax)
                        targetCount = _noteMax - _noteMin;
                    else
                        targetCount = _noteMin - _noteMax;
                    targetCount++;

                    if (targetCount == 1)
                    {
                        target = string.Format(Translation.T("controller {0}"), _targetController);
                    }
                    else
                    {
                        // The last controller number is capped at 127, the highest controller
                        // number. For example, a target of 125 with 5 notes gives 125 to 127
                        // rather than 129.
                        int lastControllerNumber = _targetController + targetCount - 1;
                        if (lastControllerNumber > 127)
                            lastControllerNumber = 127;
                        target = string.Format(Translation.T("button controllers {0} to {1}"), _targetController, lastControllerNumber);
                    }
                }

                var result = new StringBuilder();
                result.AppendFormat(Translation.T("Map {0}{1} on {2} to {3}"), note, modifier, FormatChannelMask(_channelMask), target);

                // The target channel is shown 1-based, and only when it differs from the single
                // channel the mask selects.
                if (_targetChannel >= 0 && _channelMask != (1 << _targetChannel))
                {
                    result.AppendFormat(Translation.T(" channel {0}"), _targetChannel + 1);
                }

                return result.ToString();
            }
        }
    }

}
