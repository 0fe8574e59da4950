/*
 * Holds the settings of four MIDI filter item kinds (key range to note, sticky note, voice
 * allocator and note map), serialises them under the Json names on each property, and builds a
 * display description for each. Most setters assign the field and pass the new value, with a
 * per-setting InvokeID, to the inherited ModInvoke in a single expression. Each constructor hands
 * its MidiFilterItemType to the base and seeds some defaults through those setters, so the
 * defaults are passed on too. Each Description returns a fixed "uninitialised" text while its
 * channel mask is zero, and otherwise assembles text from T-wrapped format strings.
 */
using Obvolio.Utils;
using System.IO;
using System.Text;
using Topten.JsonKit;
using static Obvolio.Translation;

namespace Obvolio.Core
{
    // MIDI Filter Items

    public class MidiFilterItemKeyRangeToNote : MidiFilterItem
    {
        #region Constructor

        /// <summary>
        /// Defaults go through the property setters, so each one is also handed to ModInvoke. The
        /// mask gets its low sixteen bits set, keys 60 to 84 map onto note 60, and out-of-range
        /// suppression is on.
        /// </summary>
        public MidiFilterItemKeyRangeToNote()
            : base(MidiFilterItemType.KeyRangeToNote)
        {
            ChannelMask = 0xFFFF;
            KeyRangeLow = 60;
            KeyRangeHigh = 84;
            TargetNote = 60;
            Retriggerable = false;
            SuppressOutOfRangeNotes = true;
        }

        #endregion

        #region Properties

        private uint _channelMask;
        [Json("channelMask")]
        public uint ChannelMask
        {
            get
            {
                return _channelMask;
            }
            set
            {
                // The assignment sits inside the argument, so the field is updated before
                // ModInvoke runs and the value passed is exactly the one stored; the other setters
                // follow the same pattern.
                ModInvoke((int)MidiFilterItem.InvokeID.ChannelMask, _channelMask = value);
            }
        }

        private int _keyRangeLow;
        [Json("keyRangeLow")]
        public int KeyRangeLow
        {
            get
            {
                return _keyRangeLow;
            }
            set
            {
                // Neither end of the range is checked against the other end or against 0 to 127;
                // any int is stored and passed on.
                ModInvoke((int)MidiFilterItem.InvokeID.KeyRangeLow, _keyRangeLow = value);
            }
        }

        private int _keyRangeHigh;
        [Json("keyRangeHigh")]
        public int KeyRangeHigh
        {
            get
            {
                return _keyRangeHigh;
            }
            set
            {
                ModInvoke((int)MidiFilterItem.InvokeID.KeyRangeHigh, _keyRangeHigh = value);
            }
        }

        private int _targetNote;
        [Json("targetNote")]
        public int TargetNote
        {
            get
            {
                return _targetNote;
            }
            set
            {
                ModInvoke((int)MidiFilterItem.InvokeID.TargetNote, _targetNote = value);
            }
        }

        private bool _retriggerable;
        [Json("retriggerable")]
        public bool Retriggerable
        {
            get
            {
                return _retriggerable;
            }
            set
            {
                ModInvoke((int)MidiFilterItem.InvokeID.Retriggerable, _retriggerable = value);
            }
        }

        private bool _suppressOutOfRangeNotes;
        [Json("suppressOutOfRangeNotes")]
        public bool SuppressOutOfRangeNotes
        {
            get
            {
                return _suppressOutOfRangeNotes;
            }
            set
            {
                ModInvoke((int)MidiFilterItem.InvokeID.SuppressOutOfRangeNotes, _suppressOutOfRangeNotes = value);
            }
        }

        #endregion

        #region Description

        public override string Description
        {
            get
            {
                // A zero mask is treated as the uninitialised state and returns before any note or
                // channel formatting.
                if (_channelMask == 0)
                {
                    return T("Uninitialised key range");
                }

                var description = new StringBuilder();

                // Text is built in pieces: range and channels, then the target note, then one
                // suffix per enabled flag. With the constructor defaults it ends in ", suppress"
                // and has no ", retriggerable".
                description.AppendFormat(T("Map Key range {0} - {1} on {2}"),
                                            MusicalNote.Format(_keyRangeLow),
                                            MusicalNote.Format(_keyRangeHigh),
                                            MidiFilterItem.FormatChannelMask(_channelMask)
                                        );

                description.AppendFormat(T(" to {0}"),
                                            MusicalNote.Format(_targetNote)
                                        );
                if (_retriggerable)
                {
                    description.Append(T(", retriggerable"));
                }
                if (_suppressOutOfRangeNotes)
                {
                    description.Append(T(", suppress"));
                }
                return description.ToString();
            }
        }

        #endregion
    }

    /// <summary>
    /// Sticky note settings: polyphony limit, note age, retrigger and optional release note or
    /// controller. Only the mask and polyphony appear in Description.
    /// </summary>
    public class MidiFilterItemStickyNote : MidiFilterItem
    {
        #region Constructor

        /// <summary>
        /// Only the mask is set through a setter here; the other starting values come from field
        /// initialisers, which do not call ModInvoke.
        /// </summary>
        public MidiFilterItemStickyNote()
            : base(MidiFilterItemType.StickyNote)
        {
            ChannelMask = 0xFFFF;
        }

        #endregion

        #region Properties

        private uint _channelMask;
        [Json("channelMask")]
        public uint ChannelMask
        {
            get
            {
                return _channelMask;
            }
            set
            {
                ModInvoke((int)MidiFilterItem.InvokeID.ChannelMask, _channelMask = value);
            }
        }

        /// <summary>
        /// Maps the older boolean onto MaxPolyphony: true becomes 1 and false becomes 0. It reads
        /// back true only when MaxPolyphony is exactly 1, so a value such as 4 reads as false.
        /// </summary>
        [Json("monophonic", Deprecated = true)]
        public bool _monophonic_deprecated
        {
            get
            {
                return MaxPolyphony == 1;
            }
            set
            {
                MaxPolyphony = value ? 1 : 0;
            }
        }

        /// <summary>
        /// Starts at 1 without a ModInvoke call. Zero or below leaves the polyphony part out of
        /// Description.
        /// </summary>
        private int _maxPolyphony = 1;
        [Json("maxPolyphony")]
        public int MaxPolyphony
        {
            get
            {
                return _maxPolyphony;
            }
            set
            {
                ModInvoke((int)MidiFilterItem.InvokeID.MaxPolyphony, _maxPolyphony = value);
            }
        }

        private int _maxNoteAge;
        [Json("maxNoteAge")]
        public int MaxNoteAge
        {
            get
            {
                return _maxNoteAge;
            }
            set
            {
                ModInvoke((int)MidiFilterItem.InvokeID.MaxNoteAge, _maxNoteAge = value);
            }
        }

        private bool _retriggerable;
        [Json("retriggerable")]
        public bool Retriggerable
        {
            get
            {
                return _retriggerable;
            }
            set
            {
                ModInvoke((int)MidiFilterItem.InvokeID.Retriggerable, _retriggerable = value);
            }
        }

        /// <summary>
        /// Both release fields start at -1 without a ModInvoke call, and neither is mentioned in
        /// Description.
        /// </summary>
        private int _releaseNote = -1;
        [Json("releaseNote")]
        public int ReleaseNote
        {
            get
            {
                return _releaseNote;
            }
            set
            {
                ModInvoke((int)MidiFilterItem.InvokeID.ReleaseNote, _releaseNote = value);
            }
        }

        private int _releaseCC = -1;
        [Json("releaseCC")]
        public int ReleaseCC
        {
            get
            {
                return _releaseCC;
            }
            set
            {
                ModInvoke((int)MidiFilterItem.InvokeID.ReleaseCC, _releaseCC = value);
            }
        }

        #endregion

        #region Description

        public override string Description
        {
            get
            {
                if (_channelMask == 0)
                {
                    return T("Uninitialised sticky note");
                }

                var description = new StringBuilder();

                description.AppendFormat(T("Sticky Note on {0}"),
                                            MidiFilterItem.FormatChannelMask(_channelMask)
                                        );
                // Example: MaxPolyphony 3 appends ", max polyphony 3", while 0 (as set by
                // monophonic false) appends nothing.
                if (_maxPolyphony > 0)
                {
                    description.AppendFormat(T(", max polyphony {0}"), _maxPolyphony);
                }
                return description.ToString();
            }
        }

        #endregion
    }

    /// <summary>
    /// Voice allocator settings: a source channel mask and a target channel mask.
    /// </summary>
    public class MidiFilterItemVoiceAllocator : MidiFilterItem
    {
        #region Constructor

        /// <summary>
        /// The source mask starts with only bit 0 set and the target mask with the low sixteen bits
        /// set.
        /// </summary>
        public MidiFilterItemVoiceAllocator() : base(MidiFilterItemType.VoiceAllocator)
        {
            ChannelMask = 0x0001;
            TargetChannelMask = 0xFFFF;
        }

        #endregion

        #region Properties

        private uint _channelMask;
        [Json("channelMask")]
        public uint ChannelMask
        {
            get
            {
                return _channelMask;
            }
            set
            {
                ModInvoke((int)MidiFilterItem.InvokeID.ChannelMask, _channelMask = value);
            }
        }

        private uint _targetChannelMask;
        [Json("targetChannelMask")]
        public uint TargetChannelMask
        {
            get
            {
                return _targetChannelMask;
            }
            set
            {
                // Stored as the target mask but reported under InvokeID.TargetChannels.
                ModInvoke((int)MidiFilterItem.InvokeID.TargetChannels, _targetChannelMask = value);
            }
        }

        #endregion

        #region Description

        public override string Description
        {
            get
            {
                // Only the source mask decides the uninitialised text; a zero target mask is still
                // formatted.
                if (_channelMask == 0)
                {
                    return T("Uninitialised voice allocator");
                }
                return string.Format(
                    T("Allocate voices from {0} to {1}"),
                    MidiFilterItem.FormatChannelMask(_channelMask),
                    MidiFilterItem.FormatChannelMask(_targetChannelMask)
                    );
            }
        }

        #endregion

    }

    /// <summary>
    /// Note map settings: a channel mask and a 128-entry table giving the output note for each
    /// input note.
    /// </summary>
    public class MidiFilterItemNoteMap : MidiFilterItem
    {
        #region Constructor

        public MidiFilterItemNoteMap() : base(MidiFilterItemType.NoteMap)
        {
            ChannelMask = 0x0001;
            // Fills the identity map (entry i holds i) by writing the array directly, so no Invoke
            // or OnModified happens for it. Only the mask goes through its setter.
            for (int i = 0; i < 128; i++)
                _noteMap[i] = (byte)i;
        }

        #endregion

        #region Note map

        private uint _channelMask;
        [Json("channelMask")]
        public uint ChannelMask
        {
            get
            {
                return _channelMask;
            }
            set
            {
                ModInvoke((int)MidiFilterItem.InvokeID.ChannelMask, _channelMask = value);
            }
        }

        /// <summary>
        /// The array is fixed at 128 entries, indexed by source note. The getter returns this same
        /// array, so entries written into it directly are not reported through Invoke.
        /// </summary>
        private byte[] _noteMap = new byte[128];
        [Json("noteMap")]
        public byte[] NoteMap
        {
            get
            {
                return _noteMap;
            }
            set
            {
                // Anything other than exactly 128 entries is rejected before any entry changes. A
                // null value fails on the Length read.
                if (value.Length != 128)
                {
                    throw new InvalidDataException();
                }

                // Copies into the existing array rather than keeping the caller's. Each entry is
                // reported as an index call followed by a value call, and OnModified runs once
                // after all 128.
                for (int i = 0; i < 128; i++)
                {
                    _noteMap[i] = value[i];
                    Invoke(InvokeID.NoteMapItemChanged, i);
                    Invoke(InvokeID.NoteMapValueChanged, value[i]);
                }
                OnModified();
            }
        }

        /// <summary>
        /// A source index above 127 throws from the array index before any Invoke. The target byte
        /// is stored as given, with no range check.
        /// </summary>
        public void SetMapping(byte sourceNote, byte targetNote)
        {
            _noteMap[sourceNote] = targetNote;
            Invoke(InvokeID.NoteMapItemChanged, sourceNote);
            Invoke(InvokeID.NoteMapValueChanged, targetNote);
            OnModified();
        }

        #endregion

        #region Description

        public override string Description
        {
            get
            {
                if (_channelMask == 0)
                {
                    return T("Uninitialised note map");
                }

                return string.Format(
                    T("Remap notes on {0}"),
                    MidiFilterItem.FormatChannelMask(_channelMask)
                    );
            }
        }

        #endregion
    }
}
