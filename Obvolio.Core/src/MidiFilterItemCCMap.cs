using Obvolio.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Topten.JsonKit;
using static Obvolio.Translation;

namespace Obvolio.Core
{
    /// <summary>
    /// A MidiFilterItem that translates MIDI controller values from one to another
    /// </summary>
    public class MidiFilterItemCCMap : MidiFilterItem, IJsonLoaded
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MidiFilterItemCCMap()
            : base(MidiFilterItemType.CCMap)
        {
            // 65535 sets the low 16 bits, one per MIDI channel, so every channel is selected by
            // default.
            ChannelMask = 65535;
            SourceControllerKind = ControllerKind.CCCoarse;
            SourceController = 0;
            TargetControllerKind = ControllerKind.CCCoarse;
            // -1 means "same as the source controller"; Description shows the source number in
            // that case.
            TargetController = -1;
            // -1 keeps events on their original channel.
            NewChannel = -1;
            Duplicate = false;
            // Clamp is a view over OutOfRangeMode, so this sets OutOfRangeMode to Clamp.
            Clamp = true;

            SourceValueMin = 0;
            SourceValueMax = 127;

            TargetValueMin = 0;
            TargetValueMax = 127;
        }


        /// <summary>
        /// Gets a friendly display string for the specified controller kind
        /// </summary>
        /// <param name="kind"></param>
        /// <returns></returns>
        public static string FormatControllerKind(ControllerKind kind)
        {
            switch (kind)
            {
                case ControllerKind.SongSelect: return T("Song Select");
                case ControllerKind.ChannelPressure: return T("Channel Pressure");
                case ControllerKind.PitchBend: return T("Pitch Bend");
                case ControllerKind.ProgramNumber: return T("Program Number");
                case ControllerKind.Unknown: return T("None");
                case ControllerKind.CCCoarse: return T("CC Coarse");
                case ControllerKind.CCFine: return T("CC Fine");
                case ControllerKind.NRPNCoarse: return T("NRPN Coarse");
                case ControllerKind.NRPNFine: return T("NRPN Fine");
                case ControllerKind.RPNCoarse: return T("RPN Coarse");
                case ControllerKind.RPNFine: return T("RPN Fine");
            }
            // Unhandled kinds show as "??" rather than throwing.
            return "??";
        }

        /// <summary>
        /// Unlike FormatControllerKind, these strings are not passed through T.
        /// </summary>
        public static string FormatController(ControllerKind kind, int controller)
        {
            switch (kind)
            {
                case ControllerKind.SongSelect: return "Song Select";
                case ControllerKind.ChannelPressure: return "Channel Pressure";
                case ControllerKind.PitchBend: return "Pitch Bend";
                case ControllerKind.ProgramNumber: return "Program Number";
                case ControllerKind.Unknown: return "None";
                case ControllerKind.CCCoarse: return string.Format("CC {0} Coarse", controller);
                case ControllerKind.CCFine: return string.Format("CC {0} Fine", controller);
                case ControllerKind.NRPNCoarse: return string.Format("NRPN {0} Coarse", controller);
                case ControllerKind.NRPNFine: return string.Format("NRPN {0} Fine", controller);
                case ControllerKind.RPNCoarse: return string.Format("RPN {0} Coarse", controller);
                case ControllerKind.RPNFine: return string.Format("RPN {0} Fine", controller);
            }
            // Unhandled kinds give an empty string.
            return "";
        }


        /// <summary>
        /// Gets the max controller number for the specified kind
        /// </summary>
        /// <param name="kind"></param>
        /// <returns></returns>
        public static int GetControllerNumberRange(ControllerKind kind)
        {
            // Returns the highest selectable controller number; 0 for kinds that carry no
            // controller number.
            switch (kind)
            {
                case ControllerKind.SongSelect:
                case ControllerKind.ChannelPressure:
                case ControllerKind.PitchBend:
                case ControllerKind.ProgramNumber:
                case ControllerKind.Unknown:
                    return 0;

                case ControllerKind.CCCoarse: return 127;
                case ControllerKind.CCFine: return 31;

                // NRPN and RPN numbers are 14-bit, so 0 to 16383.
                case ControllerKind.NRPNCoarse:
                case ControllerKind.NRPNFine:
                case ControllerKind.RPNCoarse:
                case ControllerKind.RPNFine:
                    return 16383;
            }

            // Any other kind is treated like a coarse CC.
            return 127;
        }

        /// <summary>
        /// Gets the value range for the specified controller kind
        /// </summary>
        /// <param name="kind"></param>
        /// <returns></returns>
        public static void GetControllerValueRange(ControllerKind kind, out int minValue, out int maxValue)
        {
            // Default 7-bit range 0 to 127 for all kinds not handled below.
            minValue = 0;
            maxValue = 127;

            // Pitch bend?
            if (kind == ControllerKind.PitchBend)
            {
                // Yes, -8192 to 8191
                minValue = -8192;
                maxValue = 8191;
            }
            else if (kind == ControllerKind.CCFine || kind == ControllerKind.NRPNFine || kind == ControllerKind.RPNFine)
            {
                // Fine (14-bit) controllers
                maxValue = 16383;
            }
        }

        /// <summary>
        /// Get a user displayable description of this filter item
        /// </summary>
        public override string Description
        {
            get
            {
                // Check uninitialized
                if (_channelMask == 0 || _sourceControllerKind == ControllerKind.Unknown)
                {
                    // A cleared channel mask or no source kind means the map cannot match
                    // anything, so no further detail is described.
                    return T("Uninitialized controller map");
                }

                // With no target kind the source controller is dropped, and the description says
                // so.
                if (_targetControllerKind == ControllerKind.Unknown)
                    return string.Format(T("Suppress {0} on {1}"), FormatController(_sourceControllerKind, _sourceController), FormatChannelMask(_channelMask));

                StringBuilder desc = new StringBuilder();

                // Duplicate or Reassign
                desc.Append(_duplicate ? T("Copy ") : T("Reassign "));

                // Source
                desc.Append(FormatController(_sourceControllerKind, _sourceController));
                desc.Append(" ");

                // Channel map?
                bool channelMap = _newChannel >= 0 && ((1 << _newChannel) != _channelMask);

                if (channelMap)
                {
                    // Show source channel
                    desc.Append(T("on "));
                    desc.Append(FormatChannelMask(_channelMask));
                    desc.Append(" ");
                }

                // Dest
                desc.Append(T("to "));
                // A negative target controller means the source number is reused.
                desc.Append(FormatController(_targetControllerKind, _targetController < 0 ? _sourceController : _targetController));
                desc.Append(T(" on "));

                // Channel
                if (channelMap)
                {
                    // using channel map
                    desc.Append(FormatChannelMask(1U << NewChannel));
                }
                else
                {
                    desc.Append(FormatChannelMask(_channelMask));
                }

                // Source controller value range
                var srcOffset = _sourceControllerKind == ControllerKind.PitchBend ? 8192 : 0;
                var dstOffset = _targetControllerKind == ControllerKind.PitchBend ? 8192 : 0;
                 
                desc.AppendFormat(T(", {0}-{1} to {2}-{3}"), _sourceValueMin - srcOffset, _sourceValueMax - srcOffset, _targetValueMin - dstOffset, _targetValueMax - dstOffset);

                return desc.ToString();
            }
        }



        /// <summary>
        /// Get or set the channel mask
        /// </summary>
        [Json("channelMask")]
        public uint ChannelMask
        {
            get => _channelMask;
            // Assigns the field and sends the same value to native code, then reports the change.
            set => ModInvoke((int)InvokeID.ChannelMask, _channelMask= value);
        }
        uint _channelMask;


        /// <summary>
        /// Gets or sets the kind of source controller
        /// </summary>
        [Json("sourceControllerKind")]
        public ControllerKind SourceControllerKind
        {
            get => _sourceControllerKind;
            // The enum is sent to native code as its int value.
            set => ModInvoke((int)InvokeID.SourceControllerKind, (int)(_sourceControllerKind = value));
        }
        ControllerKind _sourceControllerKind;


        /// <summary>
        /// Get or set the CC number of the source controller, used only for SourceControllerKind value CC, Fine or Course
        /// </summary>
        [Json("sourceController")]
        public int SourceController
        {
            get => _sourceController;
            set => ModInvoke((int)InvokeID.SourceController, _sourceController = value);
        }
        int _sourceController;


        /// <summary>
        /// Gets or sets the kind of target controller
        /// </summary>
        [Json("TargetControllerKind")]
        public ControllerKind TargetControllerKind
        {
            get => _targetControllerKind;
            set => ModInvoke((int)InvokeID.TargetControllerKind, (int)(_targetControllerKind = value));
        }
        ControllerKind _targetControllerKind;

        /// <summary>
        /// Gets or sets the CC number of the destination controller
        /// </summary>
        [Json("targetController")]
        public int TargetController
        {
            get => _targetController;
            set => ModInvoke((int)InvokeID.TargetController, _targetController = value);
        }
        int _targetController;

        /// <summary>
        /// Gets or sets the new channel the controller should be relocated to, or -1 for no change
        /// </summary>
        [Json("newChannel")]
        public int NewChannel
        {
            get => _newChannel;
            set => ModInvoke((int)InvokeID.NewChannel, _newChannel = value);
        }
        int _newChannel;



        /// <summary>
        /// Gets or sets if the source controller should be copied or moved
        /// </summary>
        [Json("duplicate")]
        public bool Duplicate
        {
            get => _duplicate;
            set => ModInvoke((int)InvokeID.Duplicate, _duplicate = value);
        }
        bool _duplicate;


        /// <summary>
        /// Gets or sets if the value  should be clamped to the minimum or maximum controller value
        /// </summary>
        [Json("clamp")]
        public bool Clamp
        {
            // True only for OutOfRangeMode.Clamp; setting false selects Pass, so other modes
            // cannot be reached through this property.
            get => _outOfRangeMode == OutOfRangeMode.Clamp;
            set => OutOfRangeMode = value ? OutOfRangeMode.Clamp : OutOfRangeMode.Pass;
        }


        /// <summary>
        /// Gets or sets the input value minimum and maximum
        /// </summary>
        [Json("sourceMinValue")]
        public int SourceValueMin
        {
            get => _sourceValueMin;
            set => ModInvoke((int)InvokeID.SourceValueMin, _sourceValueMin = value);
        }
        int _sourceValueMin;


        /// <summary>
        /// Together with SourceValueMin this is the input range mapped onto
        /// TargetValueMin..TargetValueMax.
        /// </summary>
        [Json("sourceMaxValue")]
        public int SourceValueMax
        {
            get => _sourceValueMax;
            set => ModInvoke((int)InvokeID.SourceValueMax, _sourceValueMax = value);
        }
        int _sourceValueMax;


        /// <summary>
        /// Gets or sets the output value minimum and maximum
        /// </summary>
        [Json("targetMinValue")]
        public int TargetValueMin
        {
            get => _targetValueMin;
            set => ModInvoke((int)InvokeID.TargetValueMin, _targetValueMin = value);
        }
        int _targetValueMin;

        /// <summary>
        /// For pitch bend targets these are stored unsigned, offset by 8192 as in Description.
        /// </summary>
        [Json("targetMaxValue")]
        public int TargetValueMax
        {
            get => _targetValueMax;
            set => ModInvoke((int)InvokeID.TargetValueMax, _targetValueMax = value);
        }
        int _targetValueMax;


        /// <summary>
        /// Gets or sets the out of range mode
        /// </summary>
        [Json("outOfRangeMode")]
        public OutOfRangeMode OutOfRangeMode
        {
            get => _outOfRangeMode;
            // Setting Clamp also comes through here, so both paths update native code.
            set => ModInvoke((int)InvokeID.OutOfRangeMode, (int)(_outOfRangeMode = value));
        }
        OutOfRangeMode _outOfRangeMode;

        /// <summary>
        /// Post-load processing to transition older controller numbers into controller kinds
        /// </summary>
        /// <param name="r"></param>
        void IJsonLoaded.OnJsonLoaded(IJsonReader r)
        {
            // SourceControllerKind may be an obsolete <10rc6 serialization
            if (_sourceControllerKind == ControllerKind.CCCoarse && _sourceController <= -1)
            {
                // The fields are written directly, so native code is not updated and no
                // modification is reported from here.
                _sourceControllerKind = (ControllerKind)_sourceController;
                _sourceController = -1;
            }
            // The target uses < -1 because -1 is still a valid "same as source" value for it.
            if (_targetControllerKind == ControllerKind.CCCoarse && _targetController < -1)
            {
                _targetControllerKind = (ControllerKind)_targetController;
                _targetController = -1;
            }
        }
    }


    /// <summary>
    /// Supports capturing a controller value and then changing it only on future key presses
    /// </summary>
    public class MidiFilterItemCCLatch : MidiFilterItem
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MidiFilterItemCCLatch()
            : base(MidiFilterItemType.CCLatch)
        {
            ChannelMask = 65535;
            SourceController = 0;
            TargetController = -1;
            // Comma-separated controller values; the default alternates the target between 127 and
            // 0.
            TargetValues = "127,0";
        }


        /// <summary>
        /// Gets or sets the channels this filter will operate on
        /// </summary>
        [Json("channelMask")]
        public uint ChannelMask
        {
            get => _channelMask;
            set => ModInvoke((int)InvokeID.ChannelMask, _channelMask = value);
        }
        uint _channelMask;

        /// <summary>
        /// Gets or sets the CC number of the source controller
        /// </summary>
        [Json("sourceController")]
        public int SourceController
        {
            get => _sourceController;
            set => ModInvoke((int)InvokeID.SourceController, _sourceController = value);
        }
        int _sourceController;


        /// <summary>
        /// Gets or sets the CC number of the destination controller
        /// </summary>
        [Json("targetController")]
        public int TargetController
        {
            get => _targetController;
            set => ModInvoke((int)InvokeID.TargetController, _targetController = value);
        }
        int _targetController;


        /// <summary>
        /// Gets or sets the controller values to from on the target controller
        /// </summary>
        [Json("targetValues")]
        public string TargetValues
        {
            get => _targetValues;
            set => ModInvoke((int)InvokeID.TargetValues, _targetValues = value);
        }
        string _targetValues;

        /// <summary>
        /// Gets or sets if this filter is edge triggered (otherwise it's level triggered)
        /// </summary>
        [Json("edgeTriggered")]
        public bool EdgeTriggered
        {
            get => _edgeTriggered;
            set => ModInvoke((int)InvokeID.EdgeTriggered, _edgeTriggered = value);
        }
        /// <summary>
        /// The field initialiser makes edge triggering the default without a native call; native
        /// code receives it only when the property is set.
        /// </summary>
        bool _edgeTriggered = true;


        /// <summary>
        /// Get a user displayable description of this filter item
        /// </summary>
        public override string Description
        {
            get
            {
                // Check uninitialized
                if (_channelMask == 0 || _sourceController < 0)
                {
                    return T("Uninitialized Controller Latch");
                }

                StringBuilder desc = new StringBuilder();
                desc.AppendFormat(T("Latch controller {0}"), _sourceController);

                // dest different?
                if (_sourceController != _targetController && _targetController != -1)
                {
                    desc.AppendFormat(T(" to controller {0}"), _targetController);
                }

                // constraints
                desc.AppendFormat(T(" values {0} on {1}"), _targetValues, FormatChannelMask(_channelMask));

                if (EdgeTriggered)
                    desc.Append(T(" (edge triggered)"));

                return desc.ToString();
            }
        }
    }


    /// <summary>
    /// Supports converting controller values into program changes
    /// </summary>
    public class MidiFilterItemCCToProgramMap : MidiFilterItem
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MidiFilterItemCCToProgramMap()
            : base(MidiFilterItemType.CCToProgramMap)
        {
            ChannelMask = 65535;
            // -1 disables each of these three conversions.
            SelectProgramCC = -1;
            NextProgramCC = -1;
            PreviousProgramCC = -1;
            NewChannel = -1;
            Duplicate = false;
        }

        /// <summary>
        /// Gets or sets the channels this filter will operator
        /// </summary>
        [Json("channelMask")]
        public uint ChannelMask
        {
            get => _channelMask;
            set => ModInvoke((int)InvokeID.ChannelMask, _channelMask = value);
        }
        uint _channelMask;



        /// <summary>
        /// Gets or sets the CC number to convert to a direct program
        /// </summary>
        [Json("selectProgramCC")]
        public int SelectProgramCC
        {
            get => _selectProgramCC;
            set => ModInvoke((int)InvokeID.SelectProgramCC, _selectProgramCC = value);
        }
        int _selectProgramCC;

        /// <summary>
        /// Gets or sets the CC number to convert to a next program command
        /// </summary>
        [Json("nextProgramCC")]
        public int NextProgramCC
        {
            get => _nextProgramCC;
            set => ModInvoke((int)InvokeID.NextProgramCC, _nextProgramCC = value);
        }
        int _nextProgramCC;


        /// <summary>
        /// Gets or sets the cc number to convert to a previous program command
        /// </summary>
        [Json("previousProgramCC")]
        public int PreviousProgramCC
        {
            get => _previousProgramCC;
            set => ModInvoke((int)InvokeID.PreviousProgramCC, _previousProgramCC = value);
        }
        int _previousProgramCC;


        /// <summary>
        /// Gets or sets the new channel the program change should be sent on, or -1 for no change
        /// </summary>
        [Json("newChannel")]
        public int NewChannel
        {
            get => _newChannel;
            set => ModInvoke((int)InvokeID.NewChannel, _newChannel = value);
        }
        int _newChannel;


        /// <summary>
        /// Gets or sets if the controller should be copied instead of moved
        /// </summary>
        [Json("duplicate")]
        public bool Duplicate
        {
            get => _duplicate;
            set => ModInvoke((int)InvokeID.Duplicate, _duplicate = value);
        }
        bool _duplicate;

        /// <summary>
        /// Yields only the configured controller numbers, in select, next, previous order; it is
        /// empty when all three are negative.
        /// </summary>
        IEnumerable<int> controllers()
        {
            if (_selectProgramCC >= 0)
                yield return _selectProgramCC;
            if (_nextProgramCC >= 0)
                yield return _nextProgramCC;
            if (_previousProgramCC >= 0)
                yield return _previousProgramCC;
        }

        /// <summary>
        /// Get a user displayable description of this filter item
        /// </summary>
        public override string Description
        {
            get
            {
                // Check uninitialized
                if (!controllers().Any())
                {
                    return T("Uninitialized Controller to Program Map");
                }

                StringBuilder desc = new StringBuilder();

                // Controller
                desc.Append(T("Map controller"));
                // Adds a plural "s" when more than one controller is configured.
                if (controllers().Count() > 1)
                    desc.Append(T("s"));
                desc.Append(" ");
                desc.Append(string.Join(", ", controllers()));

                // Channels
                bool channelMap = _newChannel >= 0 && ((1 << _newChannel) != _channelMask);

                if (channelMap)
                {
                    // Using channel map
                    desc.Append(T(" on "));
                    desc.Append(FormatChannelMask(_channelMask));
                }

                // Destination
                desc.Append(T(" to program change on "));

                if (channelMap)
                {
                    // Shown one-based, so _newChannel 0 is displayed as channel 1.
                    desc.AppendFormat(T("channel {0}"), _newChannel + 1);
                }
                else
                {
                    desc.Append(FormatChannelMask(_channelMask));
                }

                return desc.ToString();
            }
        }
    }

    /// <summary>
    /// Supports automating a plugin's parameter from a controller value
    /// </summary>
    public class MidiFilterItemParameterAutomation : MidiFilterItem
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MidiFilterItemParameterAutomation()
            : base(MidiFilterItemType.ParameterAutomation)
        {
            ChannelMask = 65535;
            // 255 marks "no source controller", which Description treats as uninitialised.
            SourceController = 255;
            SourceMin = 0;
            SourceMax = 127;
            // -1 means no parameter is selected.
            Param = -1;
            ParamMin = 0;
            // Default parameter range 0 to 1.
            ParamMax = 1;
        }



        /// <summary>
        /// Gets or sets the channels this filter will operator
        /// </summary>
        [Json("channelMask")]
        public uint ChannelMask
        {
            get => _channelMask;
            set => ModInvoke((int)InvokeID.ChannelMask, _channelMask = value);
        }
        uint _channelMask;



        /// <summary>
        /// Gets or sets the CC number of the source controller
        /// </summary>
        [Json("sourceController")]
        public int SourceController
        {
            get => _sourceController;
            set => ModInvoke((int)InvokeID.SourceController, _sourceController = value);
        }
        int _sourceController;

        /// <summary>
        /// Gets or sets the minimum and maximum of the source controller
        /// </summary>
        [Json("sourceMin")]
        public int SourceMin
        {
            get => _sourceMin;
            set => ModInvoke((int)InvokeID.SourceMin, _sourceMin = value);
        }
        int _sourceMin;


        [Json("sourceMax")]
        public int SourceMax
        {
            get => _sourceMax;
            set => ModInvoke((int)InvokeID.SourceMax, _sourceMax = value);
        }
        int _sourceMax;


        /// <summary>
        /// Gets or sets the plugin parameter to be automated
        /// </summary>
        [Json("param")]
        public long Param
        {
            get => _param;
            set => ModInvoke((int)InvokeID.ParamId, _param = value);
        }
        long _param;


        /// <summary>
        /// Gets or sets the minimum and maximum values for the parameter
        /// </summary>
        [Json("paramMin")]
        public float ParamMin
        {
            get => _paramMin;
            set => ModInvoke((int)InvokeID.ParamMin, _paramMin = value);
        }
        float _paramMin;


        [Json("paramMax")]
        public float ParamMax
        {
            get => _paramMax;
            set => ModInvoke((int)InvokeID.ParamMax, _paramMax = value);
        }
        float _paramMax;

        /// <summary>
        /// Get a user displayable description of this filter item
        /// </summary>
        public override string Description
        {
            get
            {
                // Check no parameter available to be automated
                if (Owner == null || Owner.AutomationTarget == null)
                {
                    return T("Parameter automation - no automatable properties available");
                }

                // Check uninitialized
                if (_channelMask == 0 || _sourceController == 255)
                {
                    return T("Uninitialized parameter automation");
                }

                // Get the name of the parameter
                var paramName = Owner.AutomationTarget.GetParameterNameById(_param);
                // An id the target does not recognise is described the same way as an unset one.
                if (paramName == null)
                {
                    return T("Uninitialized parameter automation");
                }

                // Argument {0} (_param) is not used by the format string.
                return string.Format(T("Automate {1} using CC #{2} on {3}"), _param, paramName, _sourceController, FormatChannelMask(_channelMask));
            }
        }
    }
}
