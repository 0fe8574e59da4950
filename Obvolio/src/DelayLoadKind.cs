/*
 * Kinds of delayed load: Song, SongState and RackState, numbered 0 to 2.
 */
namespace Obvolio
{
    public enum DelayLoadKind
    {
        Song = 0,
        SongState = 1,
        RackState = 2,
    }
}
