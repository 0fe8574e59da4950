/*
 * Reports the current song's name and current state to a client and keeps the client updated.
 * SetSong moves the name and state-change subscriptions from the previous song to the new one, and
 * the handlers turn those events into "nameChanged" and "currentStateChanged". An app-level song
 * switch rebinds the handler and sends the full rendering. REST calls bind the current song in
 * OnPreRest and release it in OnPostRest, so Get reads a live song.
 */
using Ease;
using Obvolio.Racks;
using System.IO;
using System.Web;

namespace Obvolio.Network
{
    class SongEndPointHandler : EndPointHandler
    {
        public override void OnOpen()
        {
            ObvolioApp.Instance.SongChanged += HandleSongChanged;
            SetSong(ObvolioApp.Instance.Song, true);

            base.OnOpen();
        }

        public override void OnClose()
        {
            SetSong(null, false);

            ObvolioApp.Instance.SongChanged -= HandleSongChanged;
            base.OnClose();
        }

        /// <summary>
        /// Binds the app's current song for the REST request so that Get has something to render.
        /// </summary>
        protected override void OnPreRest()
        {
            SetSong(ObvolioApp.Instance.Song, false);
        }

        protected override void OnPostRest()
        {
            SetSong(null, false);
        }

        /// <summary>
        /// The name comes from the song's file name, not from a display-name property. For example,
        /// "Songs/Intro.song" becomes "Intro". An unsaved song gives a null name.
        /// </summary>
        private object RenderSong()
        {
            if (_song == null)
                return null;

            return new
            {
                name = _song.FileName == null ? null : Path.GetFileNameWithoutExtension(_song.FileName),
                state = _song?.CurrentState?.Name,
            };
        }

        private void SetSong(Song song, bool listen)
        {
            // Unsubscribing from the previous song first keeps handlers from piling up when
            // SetSong is called repeatedly.
            if (_song != null)
            {
                _song.DisplayNameChanged -= HandleDisplayNameChanged;
                _song.CurrentStateChanged -= HandleCurrentStateChanged;
            }

            _song = song;

            if (_song != null)
            {
                _song.DisplayNameChanged += HandleDisplayNameChanged;
                _song.CurrentStateChanged += HandleCurrentStateChanged;
            }
        }

        void HandleSongChanged(Song obj)
        {
            SetSong(ObvolioApp.Instance.Song, true);
            // Sends null when the app now has no song.
            FireEvent("songChanged", RenderSong());
        }

        void HandleDisplayNameChanged()
        {
            FireEvent("nameChanged", new
            {
                name = _song.FileName == null ? null : Path.GetFileNameWithoutExtension(_song.FileName),
            });
        }

        void HandleCurrentStateChanged(State obj)
        {
            FireEvent("currentStateChanged", new
            {
                name = _song?.CurrentState?.Name,
            });
        }

        [HttpGet, HttpRoute("/")]
        private object Get()
        {
            return RenderSong();
        }

        private Song _song;
    }
}
