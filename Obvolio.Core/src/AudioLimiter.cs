/*
 * Wraps an engine limiter node fed by one upstream audio source. Gain and Threshold setters store
 * the value and forward it to the engine. The initial values of 1.0 and 0.8 are only local and
 * reach the engine only once a setter runs. ChannelCount passes through from the stored source, or
 * is 0 without one.
 */
using System;

namespace Obvolio.Core
{
    public class AudioLimiter : ExecutionNode, IAudioSource
    {
        enum InvokeID
        {
            SetAudioSource,
            SetGain,
            SetThreshold,
            AsIAudioSource,
        }

        public AudioLimiter() : base(Interop.Construct(ObjectID.AudioLimiter, IntPtr.Zero))
        {
        }

        IAudioSource _audioSource;
        public IAudioSource AudioSource
        {
            get => _audioSource;
            set
            {
                _audioSource = value;
                Invoke((int)InvokeID.SetAudioSource, value == null ? IntPtr.Zero : value.ItfHandle);
            }
        }

        float _gain = 1.0f;
        public float Gain
        {
            get => _gain;
            set
            {
                _gain = value;
                Invoke((int)InvokeID.SetGain, value);
            }
        }

        float _threshold = 0.8f;
        public float Threshold
        {
            get => _threshold;
            set
            {
                _threshold = value;
                Invoke((int)InvokeID.SetThreshold, value);
            }
        }

        IntPtr IAudioSource.ItfHandle => Invoke((int)InvokeID.AsIAudioSource);

        int IAudioSource.ChannelCount => _audioSource == null ? 0 : _audioSource.ChannelCount;
    }
}
