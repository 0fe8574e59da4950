/*
 * Finds a media player from a rack index and a media-player index, each an int or a name, by
 * asking its owning binding class to resolve them.
 */
namespace Obvolio.Racks
{
    /// <summary>
    /// Binds to a Media player using indicies
    /// </summary>
    public class IndexedMediaPlayerBinding : MediaPlayerBinding
    {
        IndexedMediaPlayerBindingClass _owner;
        ObvolioApp _application;
        object _rackIndex;
        object _mediaPlayerIndex;

        public IndexedMediaPlayerBinding(IndexedMediaPlayerBindingClass owner, ObvolioApp application, object rackIndex, object MediaPlayerIndex)
        {
            _owner = owner;
            _application = application;
            _rackIndex = rackIndex;
            _mediaPlayerIndex = MediaPlayerIndex;
        }

        protected override MediaPlayer ResolveMediaPlayer()
        {
            // Resolved afresh on each call, so the result follows racks and players added or
            // removed since the binding was made.
            return _owner.ResolveMediaPlayer(_rackIndex, _mediaPlayerIndex);
        }

        protected override IBindingClass GetBindingClass()
        {
            return _owner;
        }

        protected override string GetDisplayName()
        {
            return ObjectIndex.Format("Rack", _rackIndex, "Media Player", _mediaPlayerIndex);
        }
    }
}
