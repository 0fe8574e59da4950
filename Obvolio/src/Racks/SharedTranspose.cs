/*
 * Holds a song transpose amount and raises ValueChanged on every assignment, even when the value
 * does not change.
 */
using System;

namespace Obvolio.Racks
{
    public class SharedTranspose
    {
        int _songTranspose=0;

        public int SongTranspose
        {
            get { return _songTranspose; }
            set
            {
                _songTranspose = value;
                if (ValueChanged != null)
                    ValueChanged();
            }
        }

        public int TotalTranspose
        {
            get { return _songTranspose; }
        }

        public event Action ValueChanged;
    }
}
