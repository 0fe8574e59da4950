/*
 * A metronome click source backed by an engine object. Each setter stores its value in a field and
 * then sends it to the engine with that property's InvokeID, while each getter returns the stored
 * field without asking the engine. The IAudioSource members query the engine on every read.
 */
using System;

namespace Obvolio.Core
{
    /// <summary>
    /// The metronome's clicks as an audio source: a measure sound on the first beat of each bar and
    /// a beat sound on the others, following the transport it is given.
    /// </summary>
    public class MetronomeSounds : ExecutionNode, IAudioSource
    {
        public MetronomeSounds() : base(Interop.Construct(ObjectID.MetronomeSounds, IntPtr.Zero))
        {
        }

        /// <summary>
        /// Invoke passes these values to the engine as method ids, so each one must keep its
        /// number.
        /// </summary>
        private enum InvokeID
        {
            AsIAudioSource = 0,
            SetEnabled = 1,
            SetEnableMeasureSound = 2,
            SetGain = 3,
            SetMeasureBeatBalance = 4,
            SetMeasureSound = 5,
            SetBeatSound = 6,
            SetTransport = 7,
            GetChannelCount = 8,
        }

        /// <summary>
        /// These backing fields start at their defaults (false, 0, null) and are never read back
        /// from the engine.
        /// </summary>
        private bool _enabled;
        public bool Enabled
        {
            get { return _enabled; }
            // The assignment inside the argument runs before the call, so the field already holds
            // the new value even if Invoke throws.
            set { Invoke(InvokeID.SetEnabled, _enabled = value); }
        }

        private bool _enableMeasureSound;
        public bool EnableMeasureSound
        {
            get { return _enableMeasureSound; }
            set { Invoke(InvokeID.SetEnableMeasureSound, _enableMeasureSound = value); }
        }

        private float _gain;
        public float Gain
        {
            get { return _gain; }
            set { Invoke(InvokeID.SetGain, _gain = value); }
        }

        private float _measureBeatBalance;
        public float MeasureBeatBalance
        {
            get { return _measureBeatBalance; }
            set { Invoke(InvokeID.SetMeasureBeatBalance, _measureBeatBalance = value); }
        }

        private string _measureSound;
        /// <summary>
        /// A built-in sound name ("DING", "TICK", "PINGHI", "PINGLO") or a sound file.
        /// </summary>
        public string MeasureSound
        {
            get { return _measureSound; }
            set { Invoke(InvokeID.SetMeasureSound, _measureSound = value); }
        }

        private string _beatSound;
        public string BeatSound
        {
            get { return _beatSound; }
            set { Invoke(InvokeID.SetBeatSound, _beatSound = value); }
        }

        private Transport _transport;
        public Transport Transport
        {
            get { return _transport; }
            set
            {
                _transport = value;
                // The field is set first, so the getter reports the new transport once the engine
                // has been told.
                Invoke(InvokeID.SetTransport, _transport.HandleSafe());
            }
        }

        /// <summary>
        /// Nothing is cached here: each read of the handle or the channel count is a fresh engine
        /// call.
        /// </summary>
        IntPtr IAudioSource.ItfHandle => Invoke(InvokeID.AsIAudioSource);
        int IAudioSource.ChannelCount => Invoke(InvokeID.GetChannelCount).ToInt32();
    }
}
