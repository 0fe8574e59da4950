/*
 * Scheduler kinds, with NotSet at -1 kept apart from the explicit None at 0.
 */
using System.Reflection;

namespace Obvolio
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum BindingSchedulerKind
    {
        NotSet = -1,
        None = 0,
        Global = 1,
        Rack = 2,
        Trigger = 3,
    }
}
