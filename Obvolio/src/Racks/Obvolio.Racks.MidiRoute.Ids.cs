/*
 * Identifiers for a route's binding points: the float Transpose value, plus triggers that step,
 * snap, learn or clear the transpose and key range, all handled in SetBindableValue.
 */
using Topten.JsonKit;

namespace Obvolio.Racks
{
	public partial class MidiRoute : Route, IObjectWithMidiFilter, IObjectWithDescription, IObjectWithMidiMonitor, 
		IObjectWithState, IObjectWithBasicColor, IStateManagerSite<MidiRoute.SavedState>, Topten.JsonKit.IJsonLoaded
	{ 
		public enum ID
		{
			TransposeUp = 100,
			TransposeDown = 101,
			TransposeOctaveUp = 102,
			TransposeOctaveDown = 103,
			TransposeOctaveUpSnapped = 104,
			TransposeOctaveDownSnapped = 105,
			Transpose = 106,
			LearnKeyRange = 107,
			LearnTranspose = 108,
			ClearKeyRange = 109,
			ClearTranspose = 110,
		}
	}
}
