using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Obvolio.Racks
{
    /// <summary>
    /// Store of a plugin's bank data blobs, saved with the song ("blobs") and shared between its
    /// states: each state keeps only the blob's name. A blob is named by a hash of its bytes, so
    /// states with identical banks share one copy. References are counted: Add and Retain count
    /// one up, Release one down. Cleanup drops the blobs nothing references (it runs after a
    /// load, once every state has retained its blob), so a count that dropped to zero through a
    /// shared copy never loses data before then.
    /// </summary>
    public class BlobManager
    {
        public BlobManager()
        {
        }

        Dictionary<string, byte[]> _data = new Dictionary<string, byte[]>();
        Dictionary<string, int> _refCounts = new Dictionary<string, int>();

        /// <summary>
        /// All blobs by name. Setting it (when loading) starts every reference count at zero.
        /// </summary>
        public Dictionary<string, byte[]> Data
        {
            get => _data;
            set
            {
                _data = value ?? new Dictionary<string, byte[]>();
                _refCounts.Clear();
            }
        }

        /// <summary>
        /// Stores the data (or finds the identical blob already stored), counts one reference to
        /// it and returns its name. Null data gives a null name.
        /// </summary>
        public string Add(byte[] data)
        {
            if (data == null)
                return null;

            var name = Convert.ToHexString(SHA1.HashData(data));
            _data[name] = data;
            Retain(name);
            return name;
        }

        public byte[] Get(string name)
        {
            if (name == null)
                return null;
            return _data.TryGetValue(name, out var data) ? data : null;
        }

        public void Retain(string name)
        {
            if (name == null)
                return;
            _refCounts.TryGetValue(name, out var count);
            _refCounts[name] = count + 1;
        }

        public void Release(string name)
        {
            if (name == null)
                return;
            if (_refCounts.TryGetValue(name, out var count) && count > 0)
                _refCounts[name] = count - 1;
        }

        public int GetRefCount(string name)
        {
            if (name == null)
                return 0;
            return _refCounts.TryGetValue(name, out var count) ? count : 0;
        }

        /// <summary>
        /// Removes every blob with no references
        /// </summary>
        public void Cleanup()
        {
            var unused = new List<string>();
            foreach (var name in _data.Keys)
            {
                if (GetRefCount(name) == 0)
                    unused.Add(name);
            }

            foreach (var name in unused)
            {
                _data.Remove(name);
                _refCounts.Remove(name);
            }
        }
    }
}
