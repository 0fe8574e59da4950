/*
 * Snapshot of one route's settings for a single state; SaveState writes it, LoadState applies it
 * and MergeStates combines two of them. Each field is serialised under its own JSON key, and
 * OnJsonLoaded converts old -1 key range bounds once a snapshot has been read.
 */
using Topten.JsonKit;

namespace Obvolio.Racks
{
	public partial class MidiRoute : Route, IObjectWithMidiFilter, IObjectWithDescription, IObjectWithMidiMonitor, 
		IObjectWithState, IObjectWithBasicColor, IStateManagerSite<MidiRoute.SavedState>, Topten.JsonKit.IJsonLoaded
	{ 
		/// <summary>
		/// SavedBehaviour is not declared here, so it comes from StateBase; it records which
		/// Behaviour groups this snapshot carries, and IsMultiTargeted tests it for the Target
		/// flag.
		/// </summary>
		public class SavedState : StateBase, Topten.JsonKit.IJsonLoaded
		{
			public SavedState()
			{
				ShowKeyRange = true;
				// The key range is shown by default, with the same initial colour that a new
				// MidiRoute gives _keyRangeColor.
				KeyRangeColor = unchecked((BasicColor)0xFFFFFFFF);
			}

			[Json("sourcePort")]
			public string SourcePort;

			[Json("targetKind")]
			public RoutableObjectKind TargetKind;

			[Json("targetName")]
			public string TargetName;

			[Json("targetPort")]
			public string TargetPort;

			[Json("enabled")]
			public bool Enabled;

			[Json("sourceChannelMask")]
			public uint SourceChannelMask;

			[Json("enableSourceProgramNumber")]
			public bool EnableSourceProgramNumber;
			
			[Json("sourceProgramNumber")]
			public int SourceProgramNumber;
			
			[Json("keyRangeMin")]
			public int KeyRangeMin;
			
			[Json("keyRangeMax")]
			public int KeyRangeMax;

			[Json("transpose")]
			public int Transpose;
			
			[Json("targetChannel")]
			public int TargetChannel;

			[Json("enableConditionCC")]
			public bool EnableConditionCC;

			[Json("conditionCC")]
			public int ConditionCC;
			
			[Json("conditionOperator")]
			public Obvolio.Core.ComparisonOperator ConditionOperator;
			
			[Json("conditionValue")]
			public int ConditionValue;
			
			[Json("userNotes")]
			public string UserNotes;

			[Json("velocityCurve")]
			public Obvolio.Core.Curve VelocityCurve;

			[Json("showKeyRange")]
			public bool ShowKeyRange;

			[Json("keyRangeColor")]
			public BasicColor KeyRangeColor;

			[Json("notesOnly")]
			public bool NotesOnly;

			// JSON upgrade
			void Topten.JsonKit.IJsonLoaded.OnJsonLoaded(Topten.JsonKit.IJsonReader r)
			{
				// Older data stored -1 for an unset bound; a stored pair of -1 and -1 loads as 0
				// and 127, the full range.
				if (KeyRangeMin == -1)
					KeyRangeMin = 0;
				if (KeyRangeMax == -1)
					KeyRangeMax = 127;
			}
		}
	}
}
