/*
 * Alignment choices for a show note, with Left as the zero default.
 */
using System.Reflection;

namespace Obvolio.ShowNotes
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum ShowNoteAlignment
    {
        Left,
        Right,
        Center,
    }
}
