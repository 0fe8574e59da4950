/*
 * An extension that returns an object's Handle, or IntPtr.Zero when the object is null. This lets
 * callers pass optional objects to native calls.
 */
using System;

namespace Obvolio.Core
{
    public static class HandleExtensions
    {
        public static IntPtr HandleSafe(this InteropObject This)
        {
            if (This == null)
                return System.IntPtr.Zero;
            else
                return This.Handle;
        }
    }
}
