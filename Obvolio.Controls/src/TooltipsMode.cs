/*
 * Names three tooltip settings, None, Values and Full, for choosing tooltip detail.
 */
namespace Obvolio
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum TooltipsMode
    {
        None,
        Values,
        Full
    }
}
