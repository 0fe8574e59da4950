/*
 * Controller value encodings: two absolute forms and three numbered relative modes, stored as 0 to
 * 4.
 */
using System.Reflection;

namespace Obvolio
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum ControllerEncoding
    {
        Absolute = 0,
        AbsoluteWithJumpPrevention = 1,
        RelativeMode1 = 2,
        RelativeMode2 = 3,
        RelativeMode3 = 4,
    }
}
