/*
 * Exposes how many beats make up a bar and the current beat.
 */
namespace Obvolio
{
    public interface IBeatProvider
    {
        int BeatsPerBar { get; }
        int CurrentBeat { get; }
    }
}
