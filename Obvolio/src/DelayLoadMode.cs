/*
 * Load timing modes: most names are aliases of the two base values Delayed and Instant, leaving
 * InstantWithPopup as the only distinct third value.
 */
namespace Obvolio
{
    public enum DelayLoadMode
    {
        Delayed = 0,
        Instant = 1,
        InstantWithPopup = 2,
        Default = Delayed,
        Normal = Delayed,
        DelayClick = Delayed,
        DelayLoadAtEndOfCurrentSong = Delayed,
        DelayedCallback = Delayed,
        Immediate = Instant,
        ForceOff = Instant,
        InstantLoad = Instant,
        NoDelayDontWaitForDelayDone = Instant,
    }
}
