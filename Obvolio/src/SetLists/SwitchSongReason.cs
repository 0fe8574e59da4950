/*
 * Reasons for a song switch: general, MIDI, or a set list, with General as the zero default.
 */
namespace Obvolio.SetLists
{
	public enum SwitchSongReason
	{
		General,
		MIDI,
		SetList,
	}

}
