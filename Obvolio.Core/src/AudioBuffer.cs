/*
 * Wraps an engine buffer node that reads from one upstream audio source. Setting AudioSource
 * stores the source and passes its interface handle to the engine, or a zero handle for null.
 * ChannelCount reports the stored source's count, or 0 when there is none.
 */
using System;

namespace Obvolio.Core
{
    public class AudioBuffer : ExecutionNode, IAudioSource
    {
        enum InvokeID
        {
            SetAudioSource,
            AsIAudioSource,
        }

        public AudioBuffer() : base(Interop.Construct(ObjectID.AudioBuffer, IntPtr.Zero))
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
        
        IntPtr IAudioSource.ItfHandle => Invoke((int)InvokeID.AsIAudioSource);

        int IAudioSource.ChannelCount => _audioSource == null ? 0 : _audioSource.ChannelCount;
    }
}
