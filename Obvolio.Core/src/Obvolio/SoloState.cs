namespace Obvolio
{
    /// <summary>
    /// Solo state of an object. Normal: nothing is soloed. Soloed: this object is. Muted: others
    /// are soloed and this one isn't. ImplicitlySoloed: it plays because something it feeds is
    /// soloed. Override: it plays whatever is soloed. The controls library's names for the same
    /// states are NoSolo, Solo, NotSolo and SoloOverride.
    /// </summary>
    public enum SoloState
    {
        Normal = 0,
        NoSolo = Normal,
        Soloed = 1,
        Solo = Soloed,
        ImplicitlySoloed = 2,
        Muted = 3,
        NotSolo = Muted,
        Override = 4,
        SoloOverride = Override,
    }
}
