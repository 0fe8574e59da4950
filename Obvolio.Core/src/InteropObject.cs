/*
 * Binds a native library through P/Invoke and wraps its native objects. The static Interop class
 * declares the entry points, and InteropObject holds one native handle and forwards calls on it.
 * Most calls select an operation with an integer id passed to generic typed entry points. String
 * and byte results come back through callbacks, which write into locals that the wrapper returns
 * once the call ends. The handle stays IntPtr.Zero until a constructor attaches one, and
 * SwapHandles can exchange it between two objects.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Obvolio.Utils;

namespace Obvolio.Core
{
    static class Interop
    {
        /// <summary>
        /// Every DllImport in this class resolves against this single library name.
        /// </summary>
        public const string core = "ObvolioCore";

        /// <summary>
        /// Creates a native object of the kind selected by ObjectID, with an optional parameter,
        /// and returns its handle.
        /// </summary>
        [DllImport(core, EntryPoint = "Interop_Construct")]
        public static extern IntPtr Construct(ObjectID id, IntPtr param);

        public static IntPtr Construct(ObjectID id) => Construct(id, IntPtr.Zero);
        /// <summary>
        /// The int is cast directly to a pointer-sized value, so 5 travels as the pointer value 5
        /// and not as an address of memory.
        /// </summary>
        public static IntPtr Construct(ObjectID id, int param) => Construct(id, (IntPtr)param);

        [DllImport(core)]
        public static extern void Interop_GetErrorString(int error, ActionStr callback);
        /// <summary>
        /// The local is read as soon as the native call returns, so only a callback made during the
        /// call is seen. If no callback is made, the method returns null.
        /// </summary>
        public static string GetErrorString(int error)
        {
            string actualErrorString = null;
            Interop_GetErrorString(error, x => { actualErrorString = x; });
            return actualErrorString;
        }

        [DllImport(core)]
        public static extern void GetDefaultVst2PluginPath(ActionStr callback);

        /// <summary>
        /// Uses the same callback capture as GetErrorString: null comes back unless the native side
        /// reports a path during the call.
        /// </summary>
        public static string GetDefaultVst2PluginPath()
        {
            string actualPath = null;
            GetDefaultVst2PluginPath(x => { actualPath = x; });
            return actualPath;
        }

        [DllImport(core)]
        public static extern void GetDefaultVst3PluginPath(ActionStr callback);

        public static string GetDefaultVst3PluginPath()
        {
            string actualPath = null;
            GetDefaultVst3PluginPath(x => { actualPath = x; });
            return actualPath;
        }

        /*
         * Generic Interop
         */
        [DllImport(core)]
        public static extern void Interop_destroy(IntPtr handle);
        [DllImport(core)]
        public static extern void Interop_dispose(IntPtr handle);

        /// <summary>
        /// Every generic invoke takes the object handle and an operation id, plus a value in the
        /// typed variants, and returns a pointer-sized result.
        /// </summary>
        [DllImport(core)]
        public static extern IntPtr Interop_invoke(IntPtr obj, int id);
        /// <summary>
        /// The bool is marshaled as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(core)]
        public static extern IntPtr Interop_InvokeBool(IntPtr obj, int id, [MarshalAs(UnmanagedType.Bool)] bool value);
        [DllImport(core)]
        public static extern IntPtr Interop_InvokeInt(IntPtr obj, int id, int value);
        [DllImport(core)]
        public static extern IntPtr Interop_InvokeInt64(IntPtr obj, int id, Int64 value);
        [DllImport(core)]
        public static extern IntPtr Interop_InvokeFloat(IntPtr obj, int id, float value);
        [DllImport(core)]
        public static extern IntPtr Interop_InvokeDouble(IntPtr obj, int id, double value);
        /// <summary>
        /// The string is passed as a null-terminated UTF-16 buffer.
        /// </summary>
        [DllImport(core)]
        public static extern IntPtr Interop_InvokeString(IntPtr obj, int id, [MarshalAs(UnmanagedType.LPWStr)] string value);
        [DllImport(core)]
        public static extern IntPtr Interop_InvokeObject(IntPtr obj, int id, IntPtr value);
        [DllImport(core)]
        public static extern IntPtr Interop_InvokePtr(IntPtr obj, int id, IntPtr value);
        [DllImport(core)]
        public static extern IntPtr Interop_InvokePtrPtr(IntPtr obj, int id, IntPtr ptr1, IntPtr ptr2);

        /// <summary>
        /// Binds to the same native export as Interop_InvokePtr. The address of the out TimeInfo
        /// travels as the pointer argument, so the native side fills the struct in place.
        /// </summary>
        [DllImport(core, EntryPoint = "Interop_InvokePtr")]
        public static extern IntPtr Interop_InvokeTimeInfo(IntPtr obj, int id, out TimeInfo value);



        /// <summary>
        /// The index selects among several strings behind one id, and the string is delivered
        /// through the callback.
        /// </summary>
        [DllImport(core)]
        public static extern void Interop_GetString(IntPtr obj, int id, int index, ActionStr callback);
        [DllImport(core)]
        public static extern float Interop_GetFloat(IntPtr obj, int id, int index);
        [DllImport(core)]
        public static extern double Interop_GetDouble(IntPtr obj, int id, int index);
        [DllImport(core)]
        public static extern double Interop_ConvertDouble(IntPtr obj, int id, double value);
        [DllImport(core)]
        public static extern Int64 Interop_GetInt64(IntPtr obj, int id, Int64 index);

        /// <summary>
        /// The callback receives a length and a pointer. The int result is a status code that
        /// GetByteArray checks.
        /// </summary>
        [DllImport(core)]
        public static extern int Interop_GetByteArray(IntPtr obj, int id, InteropGetByteArrayDelegate callback);

        /// <summary>
        /// Takes a length and a raw pointer to the bytes and returns a status code. Zero means
        /// success to SetByteArray.
        /// </summary>
        [DllImport(core)]
        public static extern int Interop_SetByteArray(IntPtr obj, int id, int length, IntPtr ptr);

        /// <summary>
        /// The list edits below work by position on a native list object, and the items are native
        /// handles.
        /// </summary>
        [DllImport(core)]
        public static extern void Interop_InsertItem(IntPtr obj, int position, IntPtr ptr);
        [DllImport(core)]
        public static extern void Interop_UpdateItem(IntPtr obj, int position, IntPtr ptr);
        [DllImport(core)]
        public static extern void Interop_RemoveItem(IntPtr obj, int position);
        [DllImport(core)]
        public static extern void Interop_MoveItem(IntPtr obj, int from, int to);

        [DllImport(core)]
        public static extern void Interop_Start(IntPtr obj, IntPtr engine);

        [DllImport(core)]
        public static extern  void Interop_Stop(IntPtr obj, Action callback);


        /*
         * Blob Management
         */
        [DllImport(core)]
        public static extern IntPtr BlobAlloc(IntPtr data, int cbData);
        [DllImport(core)]
        public static extern void BlobRetain(IntPtr data);
        [DllImport(core)]
        public static extern void BlobRelease(IntPtr data);

        /*
         * UIBlocking
         */
        [DllImport(core)]
        public static extern void EnterUIBlock();
        [DllImport(core)]
        public static extern void LeaveUIBlock();

        [DllImport(core)]
        public static extern void SetUIBlockCallback(UIBlockCallback action);

        [DllImport(core)]
        public static extern void SetUIBlockFilterCallback(UIBlockFilterCallback value);

        /*
         * Debugging
         */
        [DllImport(core)]
        public static extern IntPtr Interop_SetDebugName(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] string value);
        [DllImport(core)]
        public static extern IntPtr Interop_SetDebugFlag(IntPtr obj, [MarshalAs(UnmanagedType.Bool)] bool flag);

        /*
         * Audio Driver
         */
        [DllImport(core)]
        public static extern IntPtr AudioDriver_construct(IntPtr engine, AudioDriverType type, [MarshalAs(UnmanagedType.LPWStr)] string id, [MarshalAs(UnmanagedType.LPWStr)] string name);
        [DllImport(core)]
        public static extern void AudioDriver_EnumInputChannels(IntPtr handle, EnumerateAudioDriverChannelDelegate callback);
        [DllImport(core)]
        public static extern void AudioDriver_EnumOutputChannels(IntPtr handle, EnumerateAudioDriverChannelDelegate callback);
        [DllImport(core)]
        public static extern void AudioDriver_EnableChannel(IntPtr handle, [MarshalAs(UnmanagedType.Bool)] bool input, int index, [MarshalAs(UnmanagedType.Bool)] bool enabled);
        [DllImport(core)]
        public static extern void AudioDriver_EnumSampleRates(IntPtr Handle, ActionInt callback);
        [DllImport(core)]
        public static extern void AudioDriver_EnumBufferSizes(IntPtr Handle, ActionInt callback);

        /// <summary>
        /// The native side fills this struct through the out parameter of
        /// AudioDriver_GetBufferSizeRange for one sample rate.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct AUDIOBUFFERRANGE
        {
            public int iMin;
            public int iMax;
            public int iPreferred;
            public int iGranularity;
        }

        [DllImport(core)]
        public static extern void AudioDriver_GetBufferSizeRange(IntPtr Handle, int forSampleRate, out AUDIOBUFFERRANGE Range);

        [DllImport(core)]
        public static extern void EnumerateAudioDrivers(EnumerateAudioDriversDelegate callback);

        [DllImport(core)]
        public static extern void EnumerateMidiInDevices(ActionStr callback);
        [DllImport(core)]
        public static extern void EnumerateMidiOutDevices(ActionStr callback);

        [DllImport(core)]
        public static extern int GetProcessorVirtualCount();
        [DllImport(core)]
        public static extern int GetProcessorCoreCount();

        /*
         * Logging
         */
        [DllImport(core)]
        public static extern int GetLogLevel();

        [DllImport(core)]
        public static extern UInt32 LogBaseTime();

        [DllImport(core)]
        public static extern void Interop_WriteLogLineRaw(int level, [MarshalAs(UnmanagedType.LPWStr)] string value);

        [DllImport(core)]
        public static extern void IndentLog();

        [DllImport(core)]
        public static extern void UnindentLog();

        [DllImport(core)]
        public static extern void LogOSVersion();

        [DllImport(core)]
        public static extern void SetLogFileName([MarshalAs(UnmanagedType.LPWStr)] string filename);

        [DllImport(core)]
        public static extern void SetDebugFlags(DebugFlags flags);

        [DllImport(core)]
        public static extern void CloseLog();

        /*
         * Crash Reporting
         */
        [DllImport(core)]
        private static extern void GetErrorMessage(ActionStr callback);

        /// <summary>
        /// This public wrapper overloads the private extern of the same name by parameter list
        /// alone. It returns null when no message is delivered during the call.
        /// </summary>
        public static string GetErrorMessage()
        {
            string str = null;
            GetErrorMessage(x => { str = x; });
            return str;
        }

        [DllImport(core)]
        public static extern void CrashReporting_init(IntPtr sharedMemory);

        [DllImport(core)]
        public static extern void CrashReporting_close();

        [DllImport(core)]
        public static extern void CrashReporting_throwNativeException();



        /*
         * Vst 2
         */

        [DllImport(core)]
        public static extern IntPtr Vst2Plugin_construct([MarshalAs(UnmanagedType.LPWStr)] string pluginFile, uint compatibilityFlags, out int error);

        /// <summary>
        /// Reports failure through the out error code. GetErrorString can turn that code into text.
        /// </summary>
        [DllImport(core)]
        public static extern IntPtr Vst3Plugin_construct([MarshalAs(UnmanagedType.LPWStr)] string pluginFile, Guid cid, uint compatibilityFlags, out int error);

        [DllImport(core)]
        public static extern int Vst3Plugin_enumerateClasses([MarshalAs(UnmanagedType.LPWStr)] string pluginFile, ActionVst3Info callback);

        /// <summary>
        /// The return value is marshaled as a one-byte bool, unlike the four-byte BOOL used for
        /// parameters elsewhere.
        /// </summary>
        [DllImport(core)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool Vst2Plugin_GetPluginInfo(IntPtr pluginHostHandle, ActionVst2Info callback);

        [DllImport(core)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool Vst2Plugin_EnumShellPlugins(IntPtr pluginHostHandle, ActionVst2ShellInfo callback);



        /*
         * Plugins
         */
        [DllImport(core)]
        public static extern void Plugin_SetParameterValue(IntPtr obj, int parameterId, double value);

        [DllImport(core)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool Plugin_GetAudioPortInfo(IntPtr obj, bool input, int portIndex, GetAudioPortInfo callback);

        [DllImport(core)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool Plugin_GetMidiPortInfo(IntPtr obj, bool input, int portIndex, GetMidiPortInfo callback);

        /// <summary>
        /// The native side writes through the raw pointer, so the caller must supply a buffer of at
        /// least count PARAMENTRY items, pinned for the length of the call.
        /// </summary>
        [DllImport(core)]
        public unsafe static extern void Plugin_GetAllParametersForProgram(IntPtr obj, int program, int count, PARAMENTRY* pfltBuf);


        /*
         * MIDI Handling
         */
        [DllImport(core)]
        public static extern void InjectMidi(IntPtr injector, IntPtr midiTarget, [MarshalAs(UnmanagedType.Bool)] bool blocking, ref MIDIEVENT e);

        [DllImport(core)]
        public static extern void InjectCallback(IntPtr injector, uint timestamp, [MarshalAs(UnmanagedType.Bool)] bool blocking, Action callback);


        /*
         * Miscellaneous
         */



        [DllImport(core)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ParseBytes([MarshalAs(UnmanagedType.LPWStr)] string str, ActionBlobStr callback);

        [DllImport(core)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool ExpandMacros([MarshalAs(UnmanagedType.LPWStr)] string str, ActionStrStr callback);

        [DllImport(core)]
        public static extern void AddMacro([MarshalAs(UnmanagedType.LPWStr)] string signature, [MarshalAs(UnmanagedType.LPWStr)] string definition);


        [DllImport(core)]
        public static extern void SetPagingThreadMode(PagingThreadMode mode);

        [DllImport(core)]
        public static extern MusicalPosition ConvertPositionToMusicalPosition(IntPtr transport, Int64 iPosition);

        /// <summary>
        /// Takes the position by reference and returns the converted sample-based Int64 position.
        /// </summary>
        [DllImport(core)]
        public static extern Int64 ConvertMusicalPositionToPosition(IntPtr transport, ref MusicalPosition pos);

        /// <summary>
        /// Fills the entry at the given index and returns whether one was found.
        /// </summary>
        [DllImport(core)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GetTransportTimeSignatureEntry(IntPtr transport, int index, out TimeSignatureEntry info);

        [DllImport(core)]
        public static extern void SetPluginDpiMode(PluginDpiMode mode);

        [DllImport(core)]
        public static extern UInt64 GetOsBuildNumber();

        [DllImport(core)]
        public static extern void SetProfileLevel(int iLevel);

        [DllImport(core)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool IsProfilerRunning();

        /// <summary>
        /// Returns a pointer to the data and reports its size through the out length.
        /// </summary>
        [DllImport(core)]
        public static extern IntPtr GetProfileData(out int length);

        /// <summary>
        /// The profiler time factor comes back as a ratio num / den.
        /// </summary>
        [DllImport(core)]
        public static extern void GetProfileTimeFactor(out long num, out long den);

        [DllImport(core)]
        public static extern int GetProfilerQueueSize();


        [DllImport(core)]
        public static extern void DeleteReapeaksFile([MarshalAs(UnmanagedType.LPWStr)] string mediaFile);

    }



    public partial class InteropObject : IDisposable
    {
        /// <summary>
        /// These backing fields cache the last values set here, and the getters return them without
        /// asking the native object.
        /// </summary>
        string DebugName_;
        bool DebugFlag_;

        protected InteropObject()
        {
        }

        /// <summary>
        /// Attaches an existing native handle right away, unlike the parameterless constructor,
        /// which leaves the handle at IntPtr.Zero.
        /// </summary>
        protected InteropObject(IntPtr handle)
        {
            Attach(handle);
        }

        /// <summary>
        /// Exchanges only the native handles. The cached DebugName_ and DebugFlag_ stay with their
        /// objects, so afterwards they describe the other native object.
        /// </summary>
        public static void SwapHandles(InteropObject obj1, InteropObject obj2)
        {
            var tmp = obj1._handle;
            obj1._handle = obj2._handle;
            obj2._handle = tmp;
        }

        /// <summary>
        /// Virtual hook with an empty default body for subclasses.
        /// </summary>
        protected virtual void OnDestroyingHandle()
        {
        }

        public string DebugName
        {
            get
            {
                return DebugName_;
            }
            // Caches the name, sends it to the native object, and then raises OnDebugNameChanged,
            // so the hook already sees the new value.
            set
            {
                DebugName_ = value;
                Interop.Interop_SetDebugName(_handle, value);
                OnDebugNameChanged();
            }
        }

        protected virtual void OnDebugNameChanged()
        {
        }

        public bool DebugFlag
        {
            get
            {
                return DebugFlag_;
            }
            // The flag is cached before it is forwarded, so the getter returns it even though the
            // native side never reports it back.
            set
            {
                DebugFlag_ = value;
                Interop.Interop_SetDebugFlag(_handle, value);
            }
        }

        /// <summary>
        /// Each Invoke overload sends the id and value to the matching typed native entry point for
        /// this object's handle.
        /// </summary>
        internal IntPtr Invoke(int id)
        {
            return Interop.Interop_invoke(Handle, id);
        }

        internal IntPtr Invoke(int id, bool value)
        {
            return Interop.Interop_InvokeBool(Handle, id, value);
        }

        internal IntPtr Invoke(int id, int value)
        {
            return Interop.Interop_InvokeInt(Handle, id, value);
        }
        internal IntPtr Invoke(int id, Int64 value)
        {
            return Interop.Interop_InvokeInt64(Handle, id, value);
        }
        internal IntPtr Invoke(int id, float value)
        {
            return Interop.Interop_InvokeFloat(Handle, id, value);
        }
        internal IntPtr Invoke(int id, double value)
        {
            return Interop.Interop_InvokeDouble(Handle, id, value);
        }
        internal IntPtr Invoke(int id, string value)
        {
            return Interop.Interop_InvokeString(Handle, id, value);
        }

        internal IntPtr Invoke(int id, InteropObject value)
        {
            // A null wrapper goes to the native side as IntPtr.Zero.
            return Interop.Interop_InvokeObject(Handle, id, value == null ? IntPtr.Zero : value.Handle);
        }

        internal IntPtr Invoke(int id, IntPtr value)
        {
            return Interop.Interop_InvokePtr(Handle, id, value);
        }

        internal IntPtr Invoke(int id, IntPtr ptr1, IntPtr ptr2)
        {
            return Interop.Interop_InvokePtrPtr(Handle, id, ptr1, ptr2);
        }

        /// <summary>
        /// Passes a function pointer built from the delegate, or IntPtr.Zero for null.
        /// GetFunctionPointerForDelegate does not keep the delegate alive, so the caller must keep
        /// a reference for as long as the native side may call it.
        /// </summary>
        internal IntPtr Invoke(int id, Delegate value)
        {
            if (value == null)
                return Interop.Interop_InvokePtr(Handle, id, IntPtr.Zero);
            else
                return Interop.Interop_InvokePtr(Handle, id, Marshal.GetFunctionPointerForDelegate(value));
        }


        /// <summary>
        /// Insert item into an interop list
        /// </summary>
        /// <param name="position">Position to insert item at</param>
        /// <param name="obj">The item to insert</param>
        /// <remarks>
        /// Use only with interop objects to insert into interop lists, otherwise
        /// set obj to IntPtr.Zero will result in memory leak!
        /// </remarks>
        protected void InsertItem(int position, IntPtr obj)
        {
            // Forwards the position and native item handle unchanged to the native list.
            Interop.Interop_InsertItem(Handle, position, obj);
        }

        protected void UpdateItem(int position, IntPtr obj)
        {
            Interop.Interop_UpdateItem(Handle, position, obj);
        }

        protected void RemoveItem(int position)
        {
            Interop.Interop_RemoveItem(Handle, position);
        }

        protected void MoveItem(int from, int to)
        {
            Interop.Interop_MoveItem(Handle, from, to);
        }

        /// <summary>
        /// Gets a string by id and index through the callback. It returns null if the native side
        /// makes no callback during the call.
        /// </summary>
        internal string GetString(int id, int index = 0)
        {
            string str = null;
            Interop.Interop_GetString(Handle, id, index, s => { str = s; });
            return str;
        }

        internal float GetFloat(int id, int index = 0)
        {
            return Interop.Interop_GetFloat(Handle, id, index);
        }

        internal double GetDouble(int id, int index = 0)
        {
            return Interop.Interop_GetDouble(Handle, id, index);
        }

        internal double ConvertDouble(int id, double dbl)
        {
            return Interop.Interop_ConvertDouble(Handle, id, dbl);
        }

        internal Int64 GetInt64(int id, Int64 arg = 0)
        {
            return Interop.Interop_GetInt64(Handle, id, arg);
        }

        internal byte[] GetByteArray(int id)
        {
            byte[] bytes = null;
            // The callback copies len bytes from the native pointer into a new managed array, so 4
            // gives a 4-byte array. With a zero status and no callback, the method returns null.
            var result = Interop.Interop_GetByteArray(Handle, id, (len, ptr) =>
            {
                bytes = new byte[len];
                Marshal.Copy(ptr, bytes, 0, len);
            });

            // A non-zero status becomes an InvalidOperationException with the code in its message.
            if (result != 0)
                throw new InvalidOperationException(string.Format("Failed to retrieve data from core (error {0})", result));

            return bytes;
        }

        internal void SetByteArray(int id, byte[] data)
        {
            int result;
            if (data == null)
            {
                // Null data is sent as length 0 and a zero pointer, so the native side can tell it
                // apart from a real buffer.
                result = Interop.Interop_SetByteArray(Handle, id, 0, IntPtr.Zero);
            }
            else
            {
                // Call core
                var length = data.Length;
                // Pinning stops the garbage collector from moving the array while the native side
                // reads through ptr.
                var gch = GCHandle.Alloc(data, GCHandleType.Pinned);
                var ptr = gch.AddrOfPinnedObject();
                try
                {
                    result = Interop.Interop_SetByteArray(Handle, id, length, ptr);
                }
                finally
                {
                    // Frees the pin in finally, so it is released even when the native call
                    // throws.
                    gch.Free();
                }
            }


            // A non-zero status from either branch is raised as an InvalidOperationException.
            if (result != 0)
                throw new InvalidOperationException(string.Format("Failed to load data because it was in the incorrect format (error {0})", result));
        }


        public IntPtr Handle
        {
            get { return _handle; }
        }
        /// <summary>
        /// The handle is IntPtr.Zero until a constructor or SwapHandles supplies a native one.
        /// </summary>
        private IntPtr _handle = IntPtr.Zero;



        // Dump debug information
        public virtual void Dump(IndentedWriter w)
        {
            // The base dump writes one line with the runtime type name and the cached debug name,
            // and overrides can add more.
            w.WriteLine("{0} {1}", GetType().Name, DebugName);
        }

        public string DumpString
        {
            get
            {
                // Renders Dump through an IndentedWriter over a StringWriter and returns the
                // collected text.
                var sw = new StringWriter();
                var iw = new IndentedWriter(sw);
                Dump(iw);
                return sw.ToString();
            }
        }
    }
}
