using System;
using System.Diagnostics;
using System.Dynamic;
using System.Linq.Expressions;
using System.Timers;
using Obvolio.Core;
using Obvolio.Plugins;
using Obvolio.Drivers;
using Topten.JsonKit;
using System.Linq;
using System.Reflection;

namespace Obvolio
{
    /// <summary>
    /// Members are referenced by name, so renaming them would break stored data or reflection
    /// lookups.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum BindingPointKind
    {
        None,
        Midi,

        Command,                // Binding point for commands (ie: Previous Performance, Panic, etc...)
        Switch,                 // On/off state
        /// <summary>
        /// Normalised value expected between 0 and 1.0.
        /// </summary>
        Float,                  // 0-1.0 range
        GainLevel,              // Decibels
        Integer,                // Integral value        
        Index,                  // Index within a collection

        PitchBend,

        ProgramNumber,          // Program number
        BankedProgramNumber,    // Bank/Program number pair

        Variant,                 // A type of data unknown until runtime

        Object,                 // A C# object - plugin binding sources or targets will use one of these

        MidiController = Midi,
        MidiChannel = Midi,
        Trigger = Command,
        Momentary = Command,
        TriggerTargetOnly = Command,
        Event = Command,
        Value = Command,
        Toggle = Switch,
        OnOff = Switch,
        NormalizedTargetOnly = Switch,
        Fader = Float,
        Continuous = Float,
        Scaled = Float,
        Math = Float,
        Percent = Float,
        Knob = Float,
        Level = Float,
        NormalizedSourceOnly = Float,
        VolumeScalar = GainLevel,
        Gain = GainLevel,
        GainSourceOnly = GainLevel,
        Real = GainLevel,
        Range = Integer,
        Ranged = Integer,
        RangedInteger = Integer,
        IntegerNoRange = Integer,
        Indexed = Integer,
        IndexedSource = Integer,
        IndexedSourceAndTarget = Integer,
        Class = Integer,
        Enum = Integer,
        Enumerated = Integer,
        Enumeration = Integer,
        ListItem = Index,
        Program = ProgramNumber,
        NullableProgram = ProgramNumber,
        Unknown = Variant,
        TriggerWithData = Object,   // Sends its object value
        String = Object,
        ObjectValue = Object,
        ObjectValueSourceOnly = Object,

        AutomationMode = Object + 1,
        SysExExpression,        // Sys-ex built from an expression
        ListShow,
        ListShowIndex,
        HasScript,
        Image,

        /// <summary>
        /// Marks the end of the enum rather than a kind; keep it last.
        /// </summary>
        Count,
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum BindingPointParameterKind
    {
        None,
        TriggerNumber,
        Popup,                      // Provide a list from which to select a parameter value
        Keystoke,                   // Request a keystroke
        TransportPosition,          // Request a transport position
        TransportRange,             // Request a transport range
        StringExpression,           // A string with {bind:expression} portions
        Script,                     // A JS script to execute
        GuiCommand,                 // Request emulation of a UI command
        Tempo,                      // Request a tempo
        Enum,                       // A non-empty string naming a value
        Wildcard,                   // A name pattern with wildcards
        RegularExpression,          // A name pattern as a regular expression

        NoParameter = None,
        Transient = TriggerNumber,
        Controller = TriggerNumber,
        Integer = Popup,
        IntegerWithParameters = Popup,
        Explicit = Popup,
        Optional = Popup,
        Value = Popup,
        Parameter = Popup,
        Keystroke = Keystoke,
        Required = Keystoke,
        Name = Keystoke,            // Keystrokes are given by name
        Transport = TransportPosition,
        TransportTarget = TransportPosition,
        Text = StringExpression,
        String = Script,
        ExternalScript = Script,
        UICommand = GuiCommand,
    }
}
