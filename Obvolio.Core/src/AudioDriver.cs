/*
 * Wraps an engine audio driver for a given spec and mirrors its settings and capabilities. The
 * constructor creates the native driver, attaches its handle, reads the capability flags, seeds
 * the requested and preferred values from the driver's actual ones, and registers a callback. When
 * the engine reports a capability change, the cached buffer-size and channel lists are dropped and
 * the CapsChanged event is raised. Sample rates and channels are enumerated through interop
 * callbacks and cached as arrays. ChannelInfo objects push enable changes for their channel
 * straight to the owning driver's handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;

namespace Obvolio.Core
{
    /// <summary>
    /// Wraps an IAudioDriver in engine
    /// </summary>
    public class AudioDriver : InteropObject
    {
        enum InvokeID
        {
            GetCaps,
            SetCapsChangedCallback,
            ShowControlPanel,
            SetRequestedBufferSize,
            GetPreferredBufferSize,
            GetActualBufferSize,
            SetRequestedSampleRate,
            SetSharedMode,
            GetActualSampleRate,
            LogState,
        }

        /// <summary>
        /// Kept in a field so the delegate registered with the engine stays referenced by this
        /// object, not only by the registering call.
        /// </summary>
        System.Action _pfnOnCapsChanged;

        public AudioDriver(CoreEngine engine, AudioDriverSpec spec)
        {
            // A Null spec becomes a Multi driver with a fixed id and a translated display name, so
            // the engine always receives a concrete type.
            if (spec.Type == AudioDriverType.Null)
            {
                _type = AudioDriverType.Multi;
                _id = "Null Audio";
                _name = Translation.T("Null Audio", null);
            }
            else
            {
                _type = spec.Type;
                _id = spec.ID;
                _name = spec.Name;
            }

            var hDriver = Interop.AudioDriver_construct(engine.Handle, _type, _id, _name);
            // A zero handle means construction failed; the engine's last error message becomes the
            // exception text, and no handle is attached.
            if (hDriver == IntPtr.Zero)
                throw new CoreException(Interop.GetErrorMessage());
            Attach(hDriver);

            _engine = engine;

            // The result is cast through int to the Caps flag set; only the three flags declared
            // below are tested.
            _caps = (Caps)(int)Invoke((int)InvokeID.GetCaps);
            // Requested values start equal to what the driver actually runs at, so reading them
            // before any set gives real values. PreferredSampleRate is a one-time snapshot from
            // construction.
            _requestedSampleRate = ActualSampleRate;
            _requestedBufferSize = ActualBufferSize;
            _preferredSampleRate = ActualSampleRate;

            _pfnOnCapsChanged = OnCapsChanged;
            Invoke((int)InvokeID.SetCapsChangedCallback, _pfnOnCapsChanged);
        }

        /// <summary>
        /// Runs on the engine's capability-change callback. Sample rates are not cleared here, so
        /// they keep their first enumeration.
        /// </summary>
        void OnCapsChanged()
        {
            // Invalidate cached buffer size and channel list
            _bufferSizes = null;
            _inputChannels = null;
            _outputChannels = null;

            // Notify
            CapsChanged?.Invoke();
        }

        public event Action CapsChanged;

        CoreEngine _engine;
        AudioDriverType _type;
        string _id;
        string _name;

        [Flags]
        enum Caps
        {
            HasControlPanel = 0x01,
            CanControlBufferSize = 0x08,
            HasSharedMode = 0x10,
        }

        Caps _caps;
        public AudioDriverType Type => _type;
        public string Id => _id;
        public string Name => _name;

        AudioDriverSpec Spec => new AudioDriverSpec(_type, _id, _name);

        int[] _sampleRates;
        /// <summary>
        /// Enumerated once on first read through a callback that appends each rate, then cached for
        /// the driver's lifetime.
        /// </summary>
        public int[] SampleRates
        {
            get
            {
                if (_sampleRates == null)
                {
                    var temp = new List<int>();
                    Interop.AudioDriver_EnumSampleRates(Handle, new ActionInt(r => temp.Add(r)));
                    _sampleRates = temp.ToArray();
                }
                return _sampleRates;
            }
        }

        int[] _bufferSizes;
        public int[] BufferSizes
        {
            // Re-enumerates on every read and overwrites the field, so each call returns a fresh
            // array.
            get
            {
                var temp = new List<int>();
                Interop.AudioDriver_EnumBufferSizes(Handle, new ActionInt(s => temp.Add(s)));
                _bufferSizes = temp.ToArray();
                return _bufferSizes;
            }
        }

        /// <summary>
        /// One input or output channel of the owning driver, identified by direction and index.
        /// </summary>
        public class ChannelInfo
        {
            AudioDriver _owner;
            bool _isInput;
            int _index;
            string _name;
            bool _enabled;

            public ChannelInfo(AudioDriver owner, bool isInput, int index, string name)
            {
                _owner = owner;
                _isInput = isInput;
                _index = index;
                _name = name;
                // A new channel starts as enabled locally; the engine is not queried or told at
                // construction.
                _enabled = true;
            }

            public bool IsInput => _isInput;
            public int Index => _index;
            public string Name => _name;

            public bool Enabled
            {
                get => _enabled;
                set
                {
                    // Unchanged values return early, so the engine is called only on a real
                    // change.
                    if (_enabled == value)
                        return;

                    _enabled = value;
                    Interop.AudioDriver_EnableChannel(_owner.Handle, _isInput, _index, value);
                }
            }

            /// <summary>
            /// Plain stored value; nothing here sends it to the engine.
            /// </summary>
            public int EnabledIndex
            {
                get;
                set;
            }
        }

        ChannelInfo[] _inputChannels;
        public ChannelInfo[] InputChannels
        {
            get
            {
                // Built once through a callback per channel, then cached until OnCapsChanged
                // clears it.
                if (_inputChannels == null)
                {
                    var temp = new List<ChannelInfo>();
                    Interop.AudioDriver_EnumInputChannels(Handle, (index, name) => temp.Add(new ChannelInfo(this, true, index, name)));
                    _inputChannels = temp.ToArray();
                }
                return _inputChannels;
            }
        }

        ChannelInfo[] _outputChannels;
        public ChannelInfo[] OutputChannels
        {
            get
            {
                if (_outputChannels == null)
                {
                    var temp = new List<ChannelInfo>();
                    Interop.AudioDriver_EnumOutputChannels(Handle, (index, name) => temp.Add(new ChannelInfo(this, false, index, name)));
                    _outputChannels = temp.ToArray();
                }
                return _outputChannels;
            }
        }

        public void ShowControlPanel(IntPtr hWndParent)
        {
            Invoke((int)InvokeID.ShowControlPanel, hWndParent);
        }

        public bool HasControlPanel => (_caps & Caps.HasControlPanel) != 0;

        public bool HasSharedMode => (_caps & Caps.HasSharedMode) != 0;

        public bool CanControlBufferSize => (_caps & Caps.CanControlBufferSize) != 0;

        int _requestedBufferSize;
        public int RequestedBufferSize
        {
            get => _requestedBufferSize;
            set
            {
                _requestedBufferSize = value;
                Invoke((int)InvokeID.SetRequestedBufferSize, value);
            }
        }

        public int PreferredBufferSize
        {
            get => (int)Invoke((int)InvokeID.GetPreferredBufferSize);
        }

        public int ActualBufferSize
        {
            get => Invoke((int)InvokeID.GetActualBufferSize).ToInt32();
        }

        int _requestedSampleRate;
        public int RequestedSampleRate
        {
            get => _requestedSampleRate;
            set
            {
                _requestedSampleRate = value;
                Invoke((int)InvokeID.SetRequestedSampleRate, value);
            }
        }

        public int ActualSampleRate
        {
            get => Invoke((int)InvokeID.GetActualSampleRate).ToInt32();
        }

        int _preferredSampleRate;
        public int PreferredSampleRate => _preferredSampleRate;

        public void LogState()
        {
            Invoke((int)InvokeID.LogState);
        }

        bool _sharedMode;
        public bool SharedMode
        {
            get => _sharedMode;
            // Starts false locally regardless of the engine's state; only the setter forwards a
            // value.
            set
            {
                _sharedMode = value;
                Invoke((int)InvokeID.SetSharedMode, value);
            }
        }

        public string NotesUrl
        {
            // Returns a fixed support address only when the name contains a particular substring,
            // compared in lowercase. Otherwise, and for a null name, it returns null.
            get
            {
                if (_name == null)
                    return null;

                if (_name.ToLowerInvariant().Contains("voicemeeter"))
                    return @"https://www.musicapp.example/support/voicemeeter";

                return null;
            }
        }
    }
}
