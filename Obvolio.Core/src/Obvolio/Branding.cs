using System.Collections.Generic;

namespace Obvolio
{
    /// <summary>
    /// An optional bundle that customises a build: default settings, a default song and the folder
    /// they come from.
    /// </summary>
    public class Branding
    {
        public Dictionary<string, object> Settings { get; set; }
        public string DefaultSong { get; set; }
        public string BaseDir { get; set; }
    }
}
