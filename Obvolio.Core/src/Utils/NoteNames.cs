namespace Obvolio.Utils
{
    /// <summary>
    /// The twelve notes of an octave; the value is the semitone above C.
    /// </summary>
    public enum NoteNames
    {
        C,
        CSharp,
        D,
        DSharp,
        E,
        F,
        FSharp,
        G,
        GSharp,
        A,
        ASharp,
        B,
    }
}
