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
    }
}
