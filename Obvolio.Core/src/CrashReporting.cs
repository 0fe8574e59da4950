/*
 * Static pass-throughs to native crash-reporting functions. Init passes a shared-memory pointer,
 * Close calls the native close function, and ThrowNativeException raises an exception inside
 * native code.
 */
using System;

namespace Obvolio.Core
{
    public static class CrashReporting
    {
        public static void Init(IntPtr sharedMemory)
        {
            Obvolio.Core.Interop.CrashReporting_init(sharedMemory);
        }

        public static void Close()
        {
            Obvolio.Core.Interop.CrashReporting_close();
        }

        public static void ThrowNativeException()
        {
            Obvolio.Core.Interop.CrashReporting_throwNativeException();
        }
    }
}
