/*
 * Binds directly to one fixed MediaPlayer, which also serves as its binding class and supplies its
 * display name. The base class is told it is a fixed instance once the player has been stored.
 */
using Obvolio.Core;

namespace Obvolio.Racks
{
    public class MediaPlayerInstanceBinding : MediaPlayerBinding
    {
        private MediaPlayer _mediaPlayer;

        public MediaPlayerInstanceBinding(MediaPlayer MediaPlayer)
        {
            _mediaPlayer = MediaPlayer;
            // Runs after _mediaPlayer is assigned, so anything the base does here can already
            // resolve the player.
            InitFixedInstance();
        }

        protected override MediaPlayer ResolveMediaPlayer()
        {
            return _mediaPlayer;
        }

        protected override IBindingClass GetBindingClass()
        {
            return _mediaPlayer;
        }

        protected override string GetDisplayName()
        {
            return ((IBindingClass)_mediaPlayer).DisplayName;
        }

    }
}
