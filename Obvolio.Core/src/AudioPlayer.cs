using System;
using Obvolio.Utils;

namespace Obvolio.Core
{
    /// <summary>
    /// Wraps an engine file player as an audio source. Channel count, sample rate and sample type
    /// are queried from the engine on every read. Transpose stores the value and sends it in one
    /// expression.
    /// </summary>
    public class AudioPlayer : Player, IAudioSource
    {
        enum InvokeID
        {
            AsIAudioSource,
            GetChannelCount,
            GetSampleRate,
            GetSampleType,
            SetTranspose
        }

        public AudioPlayer(string filename) : base(Interop.Construct(ObjectID.AudioPlayer, IntPtr.Zero), filename)
        {
            new TempoMap();
        }

        public int ChannelCount => Invoke((int)InvokeID.GetChannelCount).ToInt32();

        public int SampleRate => Invoke((int)InvokeID.GetSampleRate).ToInt32();

        public SampleType SampleType => (SampleType)Invoke((int)InvokeID.GetSampleType).ToInt32();

        int _transpose;
        public int Transpose
        {
            get => _transpose;
            set => Invoke((int)InvokeID.SetTranspose, _transpose = value);
        }

        IntPtr IAudioSource.ItfHandle => Invoke((int)InvokeID.AsIAudioSource);
        /// <summary>
        /// Queries the engine each time, the same as the public ChannelCount.
        /// </summary>
        int IAudioSource.ChannelCount => Invoke((int)InvokeID.GetChannelCount).ToInt32();
    }
}
