/*
 * Describes one routing rule: a native entry whose filters, transforms and enable state are set
 * through properties, plus a small struct that tests a value against one or two comparison
 * operators. Each property setter stores the value in its field and passes that same value through
 * Invoke under its own id, so the getters return the managed copy rather than asking the native
 * side. An entry can also serve as a MIDI source for another node. It can be blocked either with
 * no callback or with a callback that is passed on through Invoke.
 */
using System;
using Topten.JsonKit;

namespace Obvolio.Core
{

    /// <summary>
    /// Holds up to two comparisons against one value; JSON omits an operator left at None and an
    /// operand left at 0, so a default condition writes none of its fields.
    /// </summary>
    public struct ValueCondition
    {
        [Json("op1", ExcludeIfEquals=ComparisonOperator.None)]
        public ComparisonOperator op1;
        [Json("operand1", ExcludeIfEquals=0)]
        public double operand1;
        [Json("op2", ExcludeIfEquals=ComparisonOperator.None)]
        public ComparisonOperator op2;
        [Json("operand2", ExcludeIfEquals=0)]
        public double operand2;

        /// <summary>
        /// With both operators set, both must hold: op1 GreaterThanOrEqual 10 and op2 LessThan 20
        /// match 15 but not 20. With only one set, that one decides; with none set, nothing
        /// matches.
        /// </summary>
        public bool DoesMatch(double value)
        {
            if (op1 != ComparisonOperator.None && op2 != ComparisonOperator.None)
            {
                return DoesMatch(value, operand1, op1) && DoesMatch(value, operand2, op2);
            }

            if (op1 != ComparisonOperator.None)
            {
                return DoesMatch(value, operand1, op1);
            }

            if (op2 != ComparisonOperator.None)
            {
                return DoesMatch(value, operand2, op2);
            }

            return false;
        }

        /// <summary>
        /// Compares valueA on the left against valueB; None or any unlisted operator reaches the
        /// throw, which the instance overload avoids by never passing None.
        /// </summary>
        public static bool DoesMatch(double valueA, double valueB, ComparisonOperator op)
        {
            switch (op)
            {
                case ComparisonOperator.Equal:
                    return valueA == valueB;
                case ComparisonOperator.NotEqual:
                    return valueA != valueB;
                case ComparisonOperator.GreaterThan:
                    return valueA > valueB;
                case ComparisonOperator.GreaterThanOrEqual:
                    return valueA >= valueB;
                case ComparisonOperator.LessThan:
                    return valueA < valueB;
                case ComparisonOperator.LessThanOrEqual:
                    return valueA <= valueB;
            }

            throw new InvalidOperationException("Invalid comparision test");
        }

        /// <summary>
        /// Returns "n/a" for None or any unlisted value instead of throwing, unlike DoesMatch.
        /// </summary>
        public static string FormatOperatorLong(ComparisonOperator op)
        {
            switch (op)
            {
                case ComparisonOperator.LessThan:
                    return "less than";
                case ComparisonOperator.LessThanOrEqual:
                    return "less than or equal";
                case ComparisonOperator.GreaterThan:
                    return "greater than";
                case ComparisonOperator.GreaterThanOrEqual:
                    return "greater than or equal";
                case ComparisonOperator.Equal:
                    return "equal";
                case ComparisonOperator.NotEqual:
                    return "not equal";
            }

            return "n/a";
        }

        /// <summary>
        /// Same fallback as FormatOperatorLong; NotEqual is written as &lt;&gt;.
        /// </summary>
        public static string FormatOperatorShort(ComparisonOperator op)
        {
            switch (op)
            {
                case ComparisonOperator.LessThan:
                    return "<";
                case ComparisonOperator.LessThanOrEqual:
                    return "<=";
                case ComparisonOperator.GreaterThan:
                    return ">";
                case ComparisonOperator.GreaterThanOrEqual:
                    return ">=";
                case ComparisonOperator.Equal:
                    return "=";
                case ComparisonOperator.NotEqual:
                    return "<>";
            }

            return "n/a";
        }

    }

    public class MidiRouterEntry : InteropObject, IMidiSource, IBlockable
    {
        public MidiRouterEntry() : base(Interop.Construct(ObjectID.MidiRouterEntry))
        {
        }

        private enum InvokeID
        {
            SetEnabled = 0,
            SetRouteMidiClock = 1,
            BlockAndNotify = 2,
            BlockAndRelease = 3,
            SetSourceChannelMask = 4,
            SetSourceProgramNumber = 5,
            SetKeyRangeMin = 6,
            SetKeyRangeMax = 7,
            SetTranspose = 8,
            AsIMidiSource = 9,
            SetTargetChannel = 10,
            SetConditionCC = 11,
            SetConditionOperator = 12,
            SetConditionValue = 13,

            ReadInputActivity = 14,
            ReadOutputActivity = 15,
            AllSoundsOff = 16,
            SetVelocityCurve = 17,
            SetNotesOnly = 18,
        }

        /// <summary>
        /// Set by MidiRouter's list callbacks when the entry is added to or removed from its
        /// Entries; the setter is internal, so code outside this assembly cannot change it.
        /// </summary>
        private MidiRouter _owner;
        public MidiRouter Owner
        {
          get { return _owner; }
          internal set { _owner = value; }
        }

        private bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                // The assignment expression yields the new value, so the field is updated before
                // Invoke receives it; most setters below use the same pattern.
                Invoke((int)InvokeID.SetEnabled, _enabled = value);
            }
        }

        private bool _routeMidiClock = true;
        public bool RouteMidiClock
        {
            get { return _routeMidiClock; }
            set
            {
                Invoke((int)InvokeID.SetRouteMidiClock, _routeMidiClock = value);
            }
        }

        /// <summary>
        /// Unlike MidiRouter.ReadActivity, these readings are not cached: every call makes an
        /// Invoke.
        /// </summary>
        public MidiActivityLevel ReadInputActivity()
        {
            return (MidiActivityLevel) (int) Invoke((int) InvokeID.ReadInputActivity);
        }

        public MidiActivityLevel ReadOutputActivity()
        {
            return (MidiActivityLevel) (int) Invoke((int) InvokeID.ReadOutputActivity);
        }


        private Action _onFinishedRouting;
        public void BlockAndRelease()
        {
            // Any pending notify callback is dropped and Enabled reads false afterwards, but only
            // the BlockAndRelease id is sent, not SetEnabled.
            _onFinishedRouting = null;
            _enabled = false;
            Invoke((int)InvokeID.BlockAndRelease);
        }

        public void BlockAndNotify(Action callback)
        {
            // The wrapper refers to itself so that, after running callback, it clears
            // _onFinishedRouting only if no later BlockAndNotify or BlockAndRelease has replaced
            // it. The field keeps a reference to the delegate handed to Invoke until then. Unlike
            // BlockAndRelease, Enabled is left unchanged.
            Action wrapper = null;
            wrapper = () => { callback(); if (ReferenceEquals(_onFinishedRouting, wrapper)) _onFinishedRouting = null; };
            _onFinishedRouting = wrapper;
            Invoke((int)InvokeID.BlockAndNotify, _onFinishedRouting);
        }


        /// <summary>
        /// Defaults: the low 16 bits of the mask are all set, the condition is GreaterThanOrEqual
        /// against 64, and program, key range, target channel and condition controller start at -1.
        /// </summary>
        private uint _sourceChannelMask = 0xFFFF;
        public uint SourceChannelMask
        {
            get { return _sourceChannelMask; }
            set
            {
                Invoke((int)InvokeID.SetSourceChannelMask, _sourceChannelMask = value);
            }
        }

        private int _sourceProgramNumber = -1;
        public int SourceProgramNumber
        {
            get { return _sourceProgramNumber; }
            set
            {
                Invoke((int)InvokeID.SetSourceProgramNumber, _sourceProgramNumber = value);
            }
        }

        private int _keyRangeMin = -1;
        public int KeyRangeMin
        {
            get { return _keyRangeMin; }
            set
            {
                Invoke((int)InvokeID.SetKeyRangeMin, _keyRangeMin = value);
            }
        }

        private int _keyRangeMax = -1;
        public int KeyRangeMax
        {
            get { return _keyRangeMax; }
            set
            {
                Invoke((int)InvokeID.SetKeyRangeMax, _keyRangeMax = value);
            }
        }

        private int _transpose;
        public int Transpose
        {
            get { return _transpose; }
            set
            {
                _transpose = value;
                Invoke((int)InvokeID.SetTranspose, _transpose);
            }
        }

        private Curve _velocityCurve;
        public Curve VelocityCurve
        {
            get { return _velocityCurve; }
            set
            {
                _velocityCurve = value;
                // The curve is passed by its handle through HandleSafe rather than as the managed
                // object.
                Invoke((int)InvokeID.SetVelocityCurve, _velocityCurve.HandleSafe());
            }
        }

        private int _targetChannel = -1;
        public int TargetChannel
        {
            get { return _targetChannel; }
            set
            {
                Invoke((int)InvokeID.SetTargetChannel, _targetChannel = value);
            }
        }

        private int _conditionCC = -1;
        public int ConditionCC
        {
            get { return _conditionCC; }
            set
            {
                Invoke((int)InvokeID.SetConditionCC, _conditionCC = value);
            }
        }

        private ComparisonOperator _conditionOperator = ComparisonOperator.GreaterThanOrEqual;
        public ComparisonOperator ConditionOperator
        {
            get { return _conditionOperator; }
            set
            {
                // The operator is sent as its int value.
                Invoke((int)InvokeID.SetConditionOperator, (int)(_conditionOperator = value));
            }
        }


        private int _conditionValue = 64;
        public int ConditionValue
        {
            get { return _conditionValue; }
            set
            {
                Invoke((int)InvokeID.SetConditionValue, _conditionValue = value);
            }
        }

        private bool _notesOnly;
        public bool NotesOnly
        {
            get { return _notesOnly; }
            set
            {
                Invoke((int)InvokeID.SetNotesOnly, _notesOnly = value);
            }
        }


        private object _midiTarget;
        /// <summary>
        /// Remembers the target and returns the handle from the AsIMidiSource id; MidiRouter and
        /// MidiTarget pass that handle on through their own SetMidiSource ids.
        /// </summary>
        nint IMidiSource.SetTarget(object target)
        {
            _midiTarget = target;
            return Invoke((int)InvokeID.AsIMidiSource);
        }

        void IMidiSource.ClearTarget()
        {
            // Only the managed reference is dropped; nothing is sent through Invoke, because
            // callers follow with their own SetMidiSource call.
            _midiTarget = null;
        }

        void IBlockable.CancelBlock()
        {
            // Goes through the Enabled setter, so SetEnabled is sent with true, which undoes the
            // false that BlockAndRelease leaves.
            Enabled = true;
        }

        public void AllSoundsOff()
        {
            Invoke((int)InvokeID.AllSoundsOff);
        }

        public override string ToString()
        {
            // Enabled is padded to width 5 so True and False line up, and the channel mask is
            // shown in hex, e.g. FFFF for the default.
            return string.Format("MIDI Route: en:{0,5} srcCh:{1:X} srcPr:{2} keyMin:{3} keyMax:{4} tr:{5} tgtCh:{6}", 
                Enabled, SourceChannelMask, SourceProgramNumber, KeyRangeMin, KeyRangeMax, Transpose, TargetChannel);
        }
    }
}
