using System.Collections.Generic;
using System.Linq;

namespace Ease
{
    /// <summary>
    /// A convenient store for named objects
    /// </summary>
    public class TypedData
    {
        /// <summary>
        /// Keyed by name, or by the type's full name for the typed Set and Get overloads.
        /// </summary>
        private Dictionary<string, object> _data;

        public TypedData()
        {
            _data = new Dictionary<string, object>();
        }

        public TypedData(TypedData other)
        {
            // Shallow copy: the dictionary is new but the stored values are shared.
            _data = other._data.ToDictionary(kv => kv.Key, kv => kv.Value);
        }

		/// <summary>
		/// Returns true if there's no data
		/// </summary>
        public bool IsEmpty
        {
            get { return _data.Count == 0; }
        }

		/// <summary>
		/// Merge with other data
		/// </summary>
		/// <param name="other"></param>
        public void Merge(TypedData other)
        {
            foreach (var kv in other._data)
            {
                // Add throws on a duplicate key; merging never overwrites.
                _data.Add(kv.Key, kv.Value);
            }
        }

		/// <summary>
		/// Check if the key exists
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
        public bool Contains(string name)
        {
            return _data.ContainsKey(name);
        }

		/// <summary>
		/// Set a strongly typed default value
		/// </summary>
		/// <typeparam name="T">The type of the data</typeparam>
		/// <param name="data">The data</param>
        public void Set<T>(T data)
        {
            // Set<T>(value) and Set<T>(typeof(T).FullName, value) write the same entry.
            _data[typeof(T).FullName] = data;
        }

		/// <summary>
		/// Store a named value
		/// </summary>
		/// <typeparam name="T">The type of the data</typeparam>
		/// <param name="name">The name</param>
		/// <param name="data">The value to store</param>
        public void Set<T>(string name, T data)
        {
            _data[name] = data;
        }


		/// <summary>
		/// Get a strongly typed default value
		/// </summary>
		/// <typeparam name="T">The type of the data</typeparam>
		/// <returns></returns>
		public T Get<T>()
        {
            return Get<T>(typeof(T).FullName);
        }


		/// <summary>
		/// Get a strongly typed named value
		/// </summary>
		/// <typeparam name="T">The type of the data</typeparam>
		/// <param name="name">The name of the value to retrieve</param>
		/// <returns>The stored value or the default value if none found</returns>
		public T Get<T>(string name)
        {
            object val;
            if (!_data.TryGetValue(name, out val))
                return default(T);
            // A missing key gives default(T), but a value of another type throws
            // InvalidCastException.
            return (T)val;
        }
    }
}
