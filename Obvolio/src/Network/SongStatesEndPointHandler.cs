/*
 * Feeds the app's current song to the shared states handler as its rack. The song binding follows
 * the app: it is rebound with listening on when the connection opens and on every song change,
 * bound without listening for REST calls, and released on close and after each REST call.
 */
using Ease;
using Obvolio.Racks;

namespace Obvolio.Network
{
    public class SongStatesEndPointHandler : StatesEndPointHandler
    {
        public override void OnOpen()
        {
            ObvolioApp.Instance.SongChanged += HandleSongChanged;
            SetRack(ObvolioApp.Instance.Song, true);
            base.OnOpen();
        }

        public override void OnClose()
        {
            SetRack(null, false);
            ObvolioApp.Instance.SongChanged -= HandleSongChanged;
            base.OnClose();
        }

        void HandleSongChanged(Song obj)
        {
            // Rebinds to the new song before rendering, so the "songChanged" payload describes the
            // new song's states.
            SetRack(ObvolioApp.Instance.Song, true);
            FireEvent("songChanged", RenderStates());
        }

        protected override void OnPreRest()
        {
            // Binds without listening, only for the length of a REST request. OnPostRest releases
            // it again.
            SetRack(ObvolioApp.Instance.Song, false);
        }

        protected override void OnPostRest()
        {
            SetRack(null, false);
        }
    }
}
