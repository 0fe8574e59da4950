/*
 * Bidirectional binding levels; None is an alias equal to Disabled, both 0.
 */
using System.Reflection;

namespace Obvolio
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum BindingBidiMode
    {
        Disabled = 0,
        Half = 1,
        Full = 2,
        None = Disabled,
    }
}
