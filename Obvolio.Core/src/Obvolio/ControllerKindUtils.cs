using Obvolio.Core;

namespace Obvolio
{
    /// <summary>
    /// Number and value ranges of each ControllerKind, as the controller-map filter item defines
    /// them.
    /// </summary>
    public static class ControllerKindUtils
    {
        /// <summary>
        /// The highest controller number of kind; 0 for kinds that carry none.
        /// </summary>
        public static int GetControllerNumberRange(ControllerKind kind)
        {
            return MidiFilterItemCCMap.GetControllerNumberRange(kind);
        }

        public static void GetControllerValueRange(ControllerKind kind, out int minValue, out int maxValue)
        {
            MidiFilterItemCCMap.GetControllerValueRange(kind, out minValue, out maxValue);
        }
    }
}
