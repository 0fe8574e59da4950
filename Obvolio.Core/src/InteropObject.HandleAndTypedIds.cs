using System;

namespace Obvolio.Core
{
    public partial class InteropObject
    {
        /// <summary>
        /// Takes ownership of a native handle (once, from the constructor).
        /// </summary>
        protected void Attach(IntPtr handle)
        {
            _handle = handle;
        }

        /// <summary>
        /// Releases the native object. Overrides detach what they hold first and then call this;
        /// OnDestroyingHandle runs while the handle is still valid. Later calls do nothing.
        /// </summary>
        public virtual void Dispose()
        {
            if (_handle == IntPtr.Zero)
                return;

            OnDestroyingHandle();
            Interop.Interop_dispose(_handle);
            _handle = IntPtr.Zero;
        }

        // The same calls with an id given as uint, as some wrappers pass their InvokeID.
        internal IntPtr Invoke(uint id) => Invoke((int)id);
        internal IntPtr Invoke(uint id, bool value) => Invoke((int)id, value);
        internal IntPtr Invoke(uint id, int value) => Invoke((int)id, value);
        internal IntPtr Invoke(uint id, Int64 value) => Invoke((int)id, value);
        internal IntPtr Invoke(uint id, float value) => Invoke((int)id, value);
        internal IntPtr Invoke(uint id, double value) => Invoke((int)id, value);
        internal IntPtr Invoke(uint id, string value) => Invoke((int)id, value);
        internal IntPtr Invoke(uint id, IntPtr value) => Invoke((int)id, value);
        internal IntPtr Invoke(uint id, Delegate value) => Invoke((int)id, value);

        // The same calls with a wrapper's own InvokeID enum passed as it is.
        internal IntPtr Invoke<E>(E id) where E : struct, Enum => Invoke(Convert.ToInt32(id));
        internal IntPtr Invoke<E>(E id, bool value) where E : struct, Enum => Invoke(Convert.ToInt32(id), value);
        internal IntPtr Invoke<E>(E id, int value) where E : struct, Enum => Invoke(Convert.ToInt32(id), value);
        internal IntPtr Invoke<E>(E id, Int64 value) where E : struct, Enum => Invoke(Convert.ToInt32(id), value);
        internal IntPtr Invoke<E>(E id, float value) where E : struct, Enum => Invoke(Convert.ToInt32(id), value);
        internal IntPtr Invoke<E>(E id, double value) where E : struct, Enum => Invoke(Convert.ToInt32(id), value);
        internal IntPtr Invoke<E>(E id, string value) where E : struct, Enum => Invoke(Convert.ToInt32(id), value);
        internal IntPtr Invoke<E>(E id, IntPtr value) where E : struct, Enum => Invoke(Convert.ToInt32(id), value);
        internal IntPtr Invoke<E>(E id, Delegate value) where E : struct, Enum => Invoke(Convert.ToInt32(id), value);
        internal string GetString<E>(E id, int index = 0) where E : struct, Enum => GetString(Convert.ToInt32(id), index);
        internal float GetFloat<E>(E id, int index = 0) where E : struct, Enum => GetFloat(Convert.ToInt32(id), index);
        internal double GetDouble<E>(E id, int index = 0) where E : struct, Enum => GetDouble(Convert.ToInt32(id), index);
        internal Int64 GetInt64<E>(E id, Int64 arg = 0) where E : struct, Enum => GetInt64(Convert.ToInt32(id), arg);
        internal byte[] GetByteArray<E>(E id) where E : struct, Enum => GetByteArray(Convert.ToInt32(id));
        internal void SetByteArray<E>(E id, byte[] data) where E : struct, Enum => SetByteArray(Convert.ToInt32(id), data);
    }
}
