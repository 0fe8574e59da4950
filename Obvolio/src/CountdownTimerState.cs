/*
 * Countdown timer states, numbered 0 to 3 from Stopped to Expired.
 */
namespace Obvolio
{
    public enum CountdownTimerState
    {
        Stopped = 0,
        Paused = 1,
        Running = 2,
        Expired = 3,
    }
}
