// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>
    /// The clock of animation ticks: views with WantsAnimationTimer get OnAnimationTimer()
    /// on each tick (View.TickAnimation).
    /// </summary>
    public static class AnimationTimer
    {
        /// <summary>Time of the current tick, in seconds.</summary>
        public static double CurrentTime { get; private set; }

        /// <summary>Number of the current tick.</summary>
        public static uint TickID { get; private set; }

        internal static void NextTick()
        {
            CurrentTime = Timer.TimeStamp;
            TickID++;
        }
    }
}
