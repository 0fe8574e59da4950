/*
 * Wraps the native audio engine. It keeps managed copies of its settings and forwards each one
 * through Invoke. It also starts and stops the engine and relays native tempo and time-signature
 * callbacks as .NET events. Audio64 and BufferCount call CheckStopped, which throws while the
 * managed _started flag is set. Start sets that flag and Stop clears it. WillStart throws if the
 * engine is already started or if the native call returns zero. Start also computes the cycle
 * length that turns native CPU load into a percentage. Static members expose native timing,
 * memory, CPU and OS queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Obvolio.Utils;

namespace Obvolio.Core
{
    public class CoreEngine : InteropObject, IAudioSource
    {
        /// <summary>
        /// The order of the members defines the operation ids sent to the native engine, so
        /// reordering them changes which operation each call reaches.
        /// </summary>
        enum InvokeID
        {
            WillStart,
            ResetDriver,
            Start,
            Stop,
            SetAudio64,
            SetAudioDriver,
            SetAsioSysRef,
            SetThreadPoolSize,
            SetOutputAudioSource,
            SetMasterTransportGroup,
            SetMultiProcessorMode,
            SetThreadAffinityMode,
            SetSrcQuality,
            AsIAudioSource,
            SetLicenseHolder,
            SetSerialNumber,
            ReadMidiInActivity,
            ReadMidiOutActivity,
            ReadCpuLoad,
            GetAudioThreadCallCount,
            WaitOneCycle,
            SetInputGain,
            SetFailedStopCallback,
            SetFailedResetCallback,
            SetAudioPeaksSaveMode,
            WaitMixAnimation,
            DumpExecutionPlan,
            GetCoreObjectCount,
            GetLockedZombieCount,
            SetTempoChangeCallback,
            SetTimeSignatureChangeCallback,
            AudioDriverResetRequest,
            GetRootParallelItem,
            SetBufferCount,
            EnumeratePowerPlans,
            SetPowerPlan,
            SetFastForwardMetrics,
        }

        Profiler.SimpleNamedRootObject _parallelItemRootName;

        public static uint AnimationTime = 0;

        /// <summary>
        /// Captured once, in the static constructor, from the native millisecond clock.
        /// </summary>
        public static uint SystemBaseTimeMS;

        static CoreEngine()
        {
            SystemBaseTimeMS = CoreEngine.SystemTimeMS();

            // Required so that MidiFilterItem is registered as an IJsonEncodeSpecial item. Not required to 
            // do anything, but without this explicit reference, the linker will strip the type
            MidiFilterItem.RegisterJson();
        }

        [DllImport("ObvolioCore")]
        public static extern uint SystemTimeMS();

        [DllImport("ObvolioCore")]
        public static extern long SystemTimeUS();

        /// <summary>
        /// The return value is marshalled as a one-byte boolean.
        /// </summary>
        [DllImport("ObvolioCore")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GetMemoryUsage(out MEMORYCOUNTERS counters);

        [DllImport("ObvolioCore")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool GetCpuTimes(out CPUTIMES times);

        [DllImport("ObvolioCore")]
        public static extern PlatformKind GetModulePlatform([MarshalAs(UnmanagedType.LPWStr)] string ModuleName);

        /// <summary>
        /// The callbacks are stored in fields before they are passed to Invoke. This keeps the
        /// delegates reachable for as long as this object lives.
        /// </summary>
        public CoreEngine() : base (Interop.Construct(ObjectID.CoreEngine, System.IntPtr.Zero))
        {
            _profiler = new Profiler(this);
            _OnMasterTempoChanged = OnMasterTempoChanged;
            _OnMasterTimeSignatureChanged = OnMasterTimeSignatureChanged;
            Invoke((int)InvokeID.SetTimeSignatureChangeCallback, _OnMasterTimeSignatureChanged);
            Invoke((int)InvokeID.SetTempoChangeCallback, _OnMasterTempoChanged);

            // Root parallel item name
            var rootParallelItem = Invoke((int)InvokeID.GetRootParallelItem);
            _parallelItemRootName = new Profiler.SimpleNamedRootObject(Translation.T("Execution Root"), -99);
            Profiler.RegisterRootObject(rootParallelItem, _parallelItemRootName);

            // Assigning through the property sends the default metrics to the native engine at
            // construction.
            this.FastForwardMetrics = Core.FastForwardMetrics.Default;
        }

        /// <summary>
        /// Clearing AudioDriver through its setter sends the change to the native engine before the
        /// handle is released. If no driver was set, nothing is sent.
        /// </summary>
        public override void Dispose()
        {
            AudioDriver = null;
            base.Dispose();
        }

        public static void SetPluginDpiMode(PluginDpiMode dpiMode)
        {
            Interop.SetPluginDpiMode(dpiMode);
        }

        bool _audio64;
        public bool Audio64
        {
            get { return _audio64; }
            set
            {
                CheckStopped();
                // If the edition lacks the 64-bit audio feature, the assignment is dropped: the
                // field keeps its old value and nothing is sent. CheckStopped still throws while
                // the engine is running.
                if (Edition.Has(Feature._64BitAudio))
                {
                    Invoke((int)InvokeID.SetAudio64, _audio64 = value);
                }
            }
        }

        int _bufferCount = 0;
        public int BufferCount
        {
            get { return _bufferCount; }
            set { CheckStopped(); Invoke((int)InvokeID.SetBufferCount, _bufferCount = value); }
        }

        AudioPeaksSaveMode _audioPeakSaveMode = AudioPeaksSaveMode.InTempFolder;
        public AudioPeaksSaveMode AudioPeaksSaveMode
        {
            get { return _audioPeakSaveMode; }
            // The enum is sent as its int value.
            set { Invoke((int)InvokeID.SetAudioPeaksSaveMode, (int)(_audioPeakSaveMode = value)); }
        }

        AudioDriver _audioDriver;
        public AudioDriver AudioDriver
        {
            get
            {
                return _audioDriver;
            }

            set
            {
                // Assigning the current driver again sends nothing.
                if (_audioDriver != value)
                {
                    _audioDriver = value;
                    Invoke((int)InvokeID.SetAudioDriver, _audioDriver);
                }
            }
        }

        IntPtr _asioSysRef;
        public IntPtr AsioSysRef
        {
            get { return _asioSysRef; }
            set { _asioSysRef = value; Invoke((int)InvokeID.SetAsioSysRef, value); }
        }

        int _threadPoolSize;
        public int ThreadPoolSize
        {
            get { return _threadPoolSize; }
            set { _threadPoolSize = value; Invoke((int)InvokeID.SetThreadPoolSize, value); }
        }

        public static int NumberOfProcessorCores
        {
            get
            {
                return Interop.GetProcessorCoreCount();
            }
        }

        public static int NumberOfVirtualProcessors
        {
            get
            {
                return Interop.GetProcessorVirtualCount();
            }
        }


        IAudioSource _outputAudioSource;
        public IAudioSource OutputAudioSource
        {
            get
            {
                return _outputAudioSource;
            }

            set
            {
                _outputAudioSource = value;
                // The native engine receives the source's interface handle, not its object handle,
                // or IntPtr.Zero for null.
                Invoke((int)InvokeID.SetOutputAudioSource, value != null ? value.ItfHandle : System.IntPtr.Zero);
            }
        }

        /// <summary>
        /// The engine itself acts as the input source. Its IAudioSource members below report the
        /// driver's input channel count.
        /// </summary>
        public IAudioSource InputAudioSource
        {
            get
            {
                return this;
            }
        }


        TransportGroup _masterTransportGroup;
        public TransportGroup MasterTransportGroup
        {
            get { return _masterTransportGroup; }
            set
            {
                // Delegates made from this local function on the same instance compare equal.
                // Because of that, the -= on the previous group removes the handler added by an
                // earlier assignment.
                void OnMasterTransportChanged()
                {
                    if (MasterTempoChanged != null)
                        MasterTempoChanged();
                    if (MasterTimeSignatureChanged != null)
                        MasterTimeSignatureChanged();
                }

                if (_masterTransportGroup != null)
                    _masterTransportGroup.MasterTransportChanged -= OnMasterTransportChanged;

                _masterTransportGroup = value;
                Invoke((int)InvokeID.SetMasterTransportGroup, value != null ? value.Handle : System.IntPtr.Zero);
                // Both events are raised on every assignment, including null, before the new group
                // is subscribed to.
                OnMasterTransportChanged();

                if (_masterTransportGroup != null)
                    _masterTransportGroup.MasterTransportChanged += OnMasterTransportChanged;
            }
        }

        MultiProcessorMode _multiProcessorMode;
        public MultiProcessorMode MultiProcessorMode
        {
            get { return _multiProcessorMode; }
            set { _multiProcessorMode = value; Invoke((int)InvokeID.SetMultiProcessorMode, (int)value); }
        }

        ThreadAffinityMode _threadAffinityMode = ThreadAffinityMode.Preferred;
        public ThreadAffinityMode ThreadAffinityMode
        {
            get { return _threadAffinityMode; }
            set { _threadAffinityMode = value; Invoke((int)InvokeID.SetThreadAffinityMode, (int)value); }
        }

        SrcQuality _srcQuality = SrcQuality.Good;
        public SrcQuality SampleRateConversionQuality
        {
            get { return _srcQuality; }
            set { _srcQuality = value; Invoke((int)InvokeID.SetSrcQuality, (int)value); }
        }

        string _serialNumber;
        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; Invoke((int)InvokeID.SetSerialNumber, value); }
        }

        string _licenseHolder;
        public string LicenseHolder
        {
            get { return _licenseHolder; }
            set { _licenseHolder = value; Invoke((int)InvokeID.SetLicenseHolder, value); }
        }

        float _inputGain = 1.0f;
        public float InputGain
        {
            get { return _inputGain; }
            set { _inputGain = value; Invoke((int)InvokeID.SetInputGain, value); }
        }

        Action _failedStopCallback;
        public Action FailedStopCallback
        {
            get
            {
                return _failedStopCallback;
            }
            set
            {
                _failedStopCallback = value;
                Invoke((int)InvokeID.SetFailedStopCallback, value);
            }
        }

        Action _failedResetCallback;
        public Action FailedResetCallback
        {
            get
            {
                return _failedResetCallback;
            }
            set
            {
                _failedResetCallback = value;
                Invoke((int)InvokeID.SetFailedResetCallback, value);
            }
        }

        public void AudioDriverResetRequest()
        {
            Invoke((int)InvokeID.AudioDriverResetRequest);
        }

        public MidiActivityLevel ReadMidiInActivity()
        {
            // The native result comes back as an IntPtr and is narrowed to int before the enum
            // cast.
            return (MidiActivityLevel)(int)Invoke((int)InvokeID.ReadMidiInActivity);
        }

        public MidiActivityLevel ReadMidiOutActivity()
        {
            return (MidiActivityLevel)(int)Invoke((int)InvokeID.ReadMidiOutActivity);
        }

        public double ReadCpuLoad()
        {
            return GetDouble((int)InvokeID.ReadCpuLoad);
        }

        double _audioCycleDuration = 0;
        /// <summary>
        /// The load is read as milliseconds per cycle. For example, 256 frames at 48000 Hz gives a
        /// 5.333 ms cycle, so a load of 2.667 returns 50. The method returns 0 while stopped,
        /// because the cycle length is reset to 0 in Stop.
        /// </summary>
        public double ConvertCpuLoadToPercentage(double load)
        {
            if (_audioCycleDuration == 0)
                return 0;

            return (load * 100) / _audioCycleDuration;
        }

        public double AudioCycleDuration
        {
            get
            {
                return _audioCycleDuration;
            }
        }

        /// <summary>
        /// Read from the native engine on each access.
        /// </summary>
        public long AudioThreadCallCount { get { return GetInt64((int)InvokeID.GetAudioThreadCallCount); } }

        public void WaitOneCycle()
        {
            Invoke((int)InvokeID.WaitOneCycle);
        }

        /// <summary>
        /// Checks only the managed _started flag. The flag reflects Start and Stop calls made on
        /// this object, not the native engine's own state.
        /// </summary>
        public void CheckStopped()
        {
            if (_started)
                throw new InvalidOperationException("Invalid operation while engine is running");
        }

        public void WillStart()
        {
            if (_started)
                throw new InvalidOperationException("Already started");

            // A zero result means the native preparation failed. The error text is read through
            // Interop.GetErrorMessage.
            if (Invoke((int)InvokeID.WillStart) == IntPtr.Zero)
                throw new CoreException (Obvolio.Core.Interop.GetErrorMessage());
        }


        Profiler _profiler;
        public Profiler Profiler
        {
            get
            {
                return _profiler;
            }
        }


        bool _started = false;
        public void Start()
        {
            Log.WriteLine("Engine starting");
            using (Log.Indent())
            {
                // _started is set only after the native Start returns. If that call throws, the
                // engine stays marked as stopped and no cycle length is computed.
                Invoke((int)InvokeID.Start);
                _started = true;
                // One audio cycle in milliseconds, the unit the engine reports its load in.
                _audioCycleDuration = AudioDriver.ActualBufferSize * 1000.0 / AudioDriver.ActualSampleRate;
            }
            // The profiler is toggled through the same StartStop call after both Start and Stop.
            _profiler.StartStop();
            Log.WriteLine("Engine started");
        }

        public void Stop()
        {
            Log.WriteLine("Engine stopping");
            using (Log.Indent())
            {
                // If the native Stop throws, _started stays true and the cycle length is kept.
                Invoke((int)InvokeID.Stop);
                _started = false;
                _audioCycleDuration = 0;
            }
            _profiler.StartStop();
            Log.WriteLine("Engine stopped");
        }

        public void WaitMixAnimation()
        {
            Invoke((int)InvokeID.WaitMixAnimation);
        }

        IntPtr IAudioSource.ItfHandle
        {
            // The interface handle is fetched from the native engine on each access.
            get { return Invoke((int)InvokeID.AsIAudioSource); }
        }

        int IAudioSource.ChannelCount
        {
            get
            {
                // Reports zero channels when no driver is assigned.
                if (AudioDriver != null)
                    return AudioDriver.InputChannels.Length;
                else
                    return 0;
            }
        }

        /// <summary>
        /// This value is static, so it is shared by all engines. The value is always stored, but it
        /// reaches the native layer only when the edition has the tuned audio thread feature.
        /// </summary>
        static PagingThreadMode _pagingThreadMode = PagingThreadMode.Off;
        public static PagingThreadMode PagingThreadMode
        {
            get
            {
                return _pagingThreadMode;
            }
            set
            {
                _pagingThreadMode = value;
                if (Edition.Has(Feature.TunedAudioThread))
                {
                    Interop.SetPagingThreadMode(value);
                }
            }
        }

        public int CoreObjectCount
        {
            get
            {
                return (int)Invoke((int)InvokeID.GetCoreObjectCount);
            }
        }

        public int LockedZombieCount
        {
            get
            {
                return (int)Invoke((int)InvokeID.GetLockedZombieCount);
            }
        }

        public event Action MasterTimeSignatureChanged;
        public event Action MasterTempoChanged;

        Action _OnMasterTimeSignatureChanged;
        Action _OnMasterTempoChanged;

        void OnMasterTimeSignatureChanged()
        {
            if (MasterTimeSignatureChanged != null)
                MasterTimeSignatureChanged();
        }

        void OnMasterTempoChanged()
        {
            if (MasterTempoChanged != null)
                MasterTempoChanged();
        }

        public String[] GetPowerPlans()
        {
            var plans = new List<string>();
            // The callback appends each name it receives and returns true.
            FuncBoolStr callback = (str) =>
            {
                plans.Add(str);
                return true;
            };

            // The GCHandle keeps the delegate reachable until Invoke returns, and it is freed
            // right after. The native side therefore cannot keep the callback for later use.
            GCHandle handle = GCHandle.Alloc(callback);
            Invoke((int)InvokeID.EnumeratePowerPlans, callback);
            handle.Free();

            return plans.ToArray(); ;
        }

        string _powerPlan;
        public String PowerPlan
        {
            get { return _powerPlan; }
            set
            {
                _powerPlan = value;
                Invoke((int)InvokeID.SetPowerPlan, value);
            }
        }

        FastForwardMetrics _fastForwardMetrics;
        public FastForwardMetrics FastForwardMetrics
        {
            get
            {
                return _fastForwardMetrics;
            }
            set
            {
                // The engine copies the metrics from the pointer during the call.
                _fastForwardMetrics = value;
                unsafe
                {
                    // &value takes the address of the setter's own parameter, which exists only
                    // during this call. Taking this address requires FastForwardMetrics to be an
                    // unmanaged struct.
                    Invoke((int)InvokeID.SetFastForwardMetrics, (IntPtr)(&value));
                }
            }
        }


        public static ulong OsBuildNumber
        {
            get
            {
                return Interop.GetOsBuildNumber();
            }
        }

        public static bool IsNetworkSupported
        {
            get
            {
                // Non-Windows platforms always report support. On Windows, the OS build number
                // must be at least 9200.
                return Environment.OSVersion.Platform != PlatformID.Win32NT || OsBuildNumber >= 9200;
            }
        }
    }
}
