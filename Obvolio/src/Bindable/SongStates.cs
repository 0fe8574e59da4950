/*
 * Binds the states of the application's current song: the target resolves to the current song, and
 * each song change moves the rack event subscriptions from the old song to the new one.
 */
using Obvolio.Racks;

namespace Obvolio.Bindable
{
	public class SongStates : States
	{
		ObvolioApp _application;
		public SongStates(ObvolioApp owner)
		{
			_application = owner;
			_application.SongChanged += (oldSong) => { MonitorRack(_application.Song, oldSong); };
			MonitorRack(_application.Song, null);
		}
		protected override RackBase ResolveTarget()
		{
			return _application.Song;
		}

		public override string Name
		{
			get
			{
				return InvokeName;
			}
		}

		public override string DisplayName
		{
			get
			{
				return Translation.T("Song States");
			}
		}

		public static string InvokeName = "global.states";
	}

}
