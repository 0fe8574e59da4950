/*
 * Bit flags naming the groups of route settings that a saved state can capture, restore and merge;
 * a set of groups is stored as a sum of these flags.
 */
namespace Obvolio.Racks
{
	public partial class MidiRoute : Route, IObjectWithMidiFilter, IObjectWithDescription, IObjectWithMidiMonitor, 
		IObjectWithState, IObjectWithBasicColor, IStateManagerSite<MidiRoute.SavedState>, Topten.JsonKit.IJsonLoaded
	{ 
		// Behaviour flags supported by the state manager
		public class Behaviour
		{
			public const int Enabled = 1;
			public const int Source = 2;
			public const int Target = 4;
			public const int SourceChannel = 8;
			public const int TargetChannel = 16;
			public const int SourceProgram = 32;
			public const int KeyRange = 128;
			public const int Transpose = 256;
			public const int Condition = 512;
			public const int UserNotes = 1024;
			public const int VelocityCurve = 2048;
			public const int KeyRangeDisplay = 4096;
			public const int Implemented = 8191;
			/// <summary>
			/// 917 is Enabled, Target, TargetChannel, KeyRange, Transpose and Condition
			/// (1+4+16+128+256+512); 8191 sets every bit from 1 through 4096.
			/// </summary>
			public const int Default = 917;
		}
	}
}
