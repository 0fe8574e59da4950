/*
 * User warning flags; each value is a single bit, so several can combine.
 */
using System;
using System.Reflection;

namespace Obvolio
{
    [Flags]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum UserWarnings
    {
        None = 0,
        WasapiIsInputOnly = 1,
        UseAltToShowMenu = 2,
    }
}
