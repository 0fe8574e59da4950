using Obvolio.Core;
using Topten.JsonKit;

namespace Obvolio
{
	/*
	 * This class is used to supply MIDI Controller settings
	 * as a set of Preferences in the rackdata.json file.
	 */
	public class ControllerDefault
	{
		[Json(Name = "portName")]
		public string PortName;

		[Json(Name="sourceMidiEventKind")]
		public MidiControllerEventKind SourceMidiEventKind;

		[Json(Name="sourceControllers")]
		public int[] SourceControllers;

		[Json(Name="controllerEncoding")]
		public ControllerEncoding? ControllerEncoding;

		[Json(Name="sourceRangeMin")]
		public float? SourceRangeMin;
		
		[Json(Name="sourceRangeMax")]
		public float? SourceRangeMax;

		[Json(Name="curveKind")]
		public CurveKind? CurveKind;

		[Json(Name="curveAmount")]
		public float? CurveAmount;

		/// <summary>
		/// All bits set by default, so every MIDI channel is accepted unless a mask is given.
		/// </summary>
		[Json(Name="midiChannelMask")]
		public int MidiChannelMask=0xffff;

        [Json(Name = "relativeScaling")]
        public float? RelativeScaling=1.0f;
    }
}
