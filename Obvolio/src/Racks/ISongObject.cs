namespace Obvolio.Racks
{
    /// <summary>
    /// An object that belongs to a song and passes modification notices up to it (a rack host
    /// is told when its embedded or linked rack changes).
    /// </summary>
    public interface ISongObject
    {
        void OnModified(bool notifyParentSong, ModifySource source);
    }
}
