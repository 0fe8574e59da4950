using Obvolio;

namespace ControlsExample
{
    /// <summary>A bar of 4 beats, on beat 2.</summary>
    class DemoBeats : IBeatProvider
    {
        public int BeatsPerBar => 4;
        public int CurrentBeat => 1;
    }
}
