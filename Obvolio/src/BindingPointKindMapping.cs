/*
 * Holds a static two-dimensional lookup of mapping kinds that pairs one kind of binding target
 * with one kind of source. Rows are the target kinds named in the trailing comments, and each row
 * holds one entry per source column.
 */
using Obvolio.Core;

namespace Obvolio
{
    /// <summary>
    /// Only the static Table is used; the class holds no instance state.
    /// </summary>
    class BindingPointKindMapping
    {
        /// <summary>
        /// Read as Table[targetRow, sourceColumn], with 8 rows of 13 entries each. For example,
        /// Table[1, 0] is ButtonToCarry: row 1 is Carry and column 0 is the first source column. A
        /// None entry means that pairing has no mapping; only the Transpose and BPM rows contain
        /// None. The Slot Mute row reuses the Advance kinds in several columns, such as
        /// KnobToAdvance in column 3. The Parameter row has an entry in every column.
        /// </summary>
        public static BindingMappingKind[,] Table =
        {
            // Tg:carry  state  note  knob  eq  ext-out fader  pedal rack global var  color custom  parameterkind  Source
            { BindingMappingKind.ButtonToTrigger, BindingMappingKind.ButtonToToggle, BindingMappingKind.PadNoteToTrigger, BindingMappingKind.KnobToAdvance, BindingMappingKind.RelativeToAdvance, BindingMappingKind.FaderToAdvance, BindingMappingKind.PedalToTrigger, BindingMappingKind.RelativeToAdvance, BindingMappingKind.RelativeToAdvance, BindingMappingKind.ButtonToToggle, BindingMappingKind.RelativeToAdvance, BindingMappingKind.EncoderToTrigger, BindingMappingKind.RelativeToTrigger },   // Trigger
            { BindingMappingKind.ButtonToCarry, BindingMappingKind.ButtonToState, BindingMappingKind.PadNoteToCarry, BindingMappingKind.KnobToCarry, BindingMappingKind.RelativeToCarry, BindingMappingKind.FaderToCarry, BindingMappingKind.PedalToCarry, BindingMappingKind.RelativeToCarry, BindingMappingKind.RelativeToCarry, BindingMappingKind.ButtonToState, BindingMappingKind.RelativeToCarry, BindingMappingKind.RelativeToCarry, BindingMappingKind.RelativeToCarry }, // Carry
            { BindingMappingKind.ButtonToSelect, BindingMappingKind.ButtonToSelectState, BindingMappingKind.PadNoteToSelect, BindingMappingKind.KnobToSelect, BindingMappingKind.RelativeToSelect, BindingMappingKind.FaderToSelect, BindingMappingKind.PedalToSelect, BindingMappingKind.RelativeToSelect, BindingMappingKind.RelativeToSelect, BindingMappingKind.ButtonToSelectState, BindingMappingKind.RelativeToSelect, BindingMappingKind.EncoderToSelect, BindingMappingKind.RelativeToSelect },     // Select
            { BindingMappingKind.ButtonToAdvance, BindingMappingKind.ButtonToToggle, BindingMappingKind.PadNoteToAdvance, BindingMappingKind.KnobToAdvance, BindingMappingKind.RelativeToAdvance, BindingMappingKind.FaderToAdvance, BindingMappingKind.PedalToAdvance, BindingMappingKind.RelativeToAdvance, BindingMappingKind.RelativeToAdvance, BindingMappingKind.ButtonToToggle, BindingMappingKind.RelativeToAdvance, BindingMappingKind.EncoderToAdvance, BindingMappingKind.RelativeToAdvance },  // Advance
            { BindingMappingKind.ButtonToTranspose, BindingMappingKind.ButtonToTransposeState, BindingMappingKind.PadNoteToTranspose, BindingMappingKind.KnobToTranspose, BindingMappingKind.None, BindingMappingKind.FaderToTranspose, BindingMappingKind.PedalToTranspose, BindingMappingKind.None, BindingMappingKind.None, BindingMappingKind.ButtonToTransposeState, BindingMappingKind.None, BindingMappingKind.None, BindingMappingKind.None },         // Transpose
            { BindingMappingKind.ButtonToBPM, BindingMappingKind.ButtonToBPMState, BindingMappingKind.PadNoteToBPM, BindingMappingKind.KnobToBPM, BindingMappingKind.None, BindingMappingKind.FaderToBPM, BindingMappingKind.PedalToBPM, BindingMappingKind.None, BindingMappingKind.None, BindingMappingKind.ButtonToBPMState, BindingMappingKind.None, BindingMappingKind.None, BindingMappingKind.None },                       // BPM
            { BindingMappingKind.ButtonToSlotMute, BindingMappingKind.ButtonToSlotMute, BindingMappingKind.PadNoteToSlotMute, BindingMappingKind.KnobToAdvance, BindingMappingKind.RelativeToAdvance, BindingMappingKind.FaderToAdvance, BindingMappingKind.PedalToSlotMute, BindingMappingKind.RelativeToAdvance, BindingMappingKind.RelativeToAdvance, BindingMappingKind.ButtonToSlotMute, BindingMappingKind.RelativeToAdvance, BindingMappingKind.EncoderToAdvance, BindingMappingKind.RelativeToAdvance },        // Slot Mute
            { BindingMappingKind.ButtonToParameter, BindingMappingKind.ButtonToParameter, BindingMappingKind.PadNoteToParameter, BindingMappingKind.KnobToParameter, BindingMappingKind.RelativeToParameter, BindingMappingKind.FaderToParameter, BindingMappingKind.PedalToParameter, BindingMappingKind.RelativeToParameter, BindingMappingKind.RelativeToParameter, BindingMappingKind.ButtonToParameter, BindingMappingKind.RelativeToParameter, BindingMappingKind.EncoderToParameter, BindingMappingKind.RelativeToParameter },     // Parameter
        };

        /// <summary>
        /// The constructor does nothing; all use goes through the static Table.
        /// </summary>
        public BindingPointKindMapping()
        {
        }
    }
}
