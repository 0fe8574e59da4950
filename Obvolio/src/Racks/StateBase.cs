/*
 * Base for saved object states: SavedBehaviour records which behaviour bits a saved state holds,
 * and bit 62 marks indexed behaviours.
 */
using Obvolio.Core;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    public class StateBase
    {
        public const long IndexedBehaviour        = 0x4000000000000000L;      // Bit 62
        /// <summary>
        /// Clears bits 62 and 63, leaving only an indexed behaviour's parameter.
        /// </summary>
        public const long IndexedBehaviourMask    = 0x3FFFFFFFFFFFFFFFL;

        [Json("savedBehaviour")]
        public long SavedBehaviour = 0x0FFF;

    }
}
