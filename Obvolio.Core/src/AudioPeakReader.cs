/*
 * Wraps an engine node that passes audio through and exposes per-channel peak levels.
 * StartMonitoring and StopMonitoring keep a reference count, and the engine is enabled only while
 * it is above zero. CalculatePeaks reads each channel's peak once per tick, multiplies it by Scale
 * and caches it. ReadPeak returns those cached values.
 */
using System;

namespace Obvolio.Core
{
    public class AudioPeakReader : ExecutionNode, IAudioSource, IAudioPeaks
    {
        enum InvokeID
        {
            AsIAudioSource,
            SetAudioSource,
            SetEnabled,
            ReadPeak,
        }

        public AudioPeakReader() : base(Interop.Construct(ObjectID.AudioPeakReader, IntPtr.Zero))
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

        public int ChannelCount => _audioSource == null ? 0 : _audioSource.ChannelCount;

        int _enabledRef;
        /// <summary>
        /// Only the 0 to 1 transition enables the engine node. Calls must be paired with
        /// StopMonitoring.
        /// </summary>
        public void StartMonitoring()
        {
            _enabledRef++;
            if (_enabledRef == 1)
                Enabled = true;
        }

        /// <summary>
        /// Only the 1 to 0 transition disables the engine node.
        /// </summary>
        public void StopMonitoring()
        {
            _enabledRef--;
            if (_enabledRef == 0)
                Enabled = false;
        }


        bool _enabled;
        bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                Invoke((int)InvokeID.SetEnabled, value);
            }
        }

        float _scale = 1.0f;
        public float Scale
        {
            get => _scale;
            set
            {
                // Applies from the next CalculatePeaks; cached peaks are not rescaled.
                _scale = value;
            }
        }

        /// <summary>
        /// Starts at the maximum uint, so the first tick with any other id is calculated.
        /// </summary>
        uint _lastTickID = 0xffffffff;
        float[] _peaks;
        public void CalculatePeaks(uint tickId)
        {
            // A repeated tick id returns at once, so several readers on the same tick cause one
            // engine read per channel.
            if (_lastTickID == tickId)
                return;
            _lastTickID = tickId;

            // The array grows only. With fewer channels, the entries past ChannelCount keep their
            // old values.
            if (_peaks == null || _peaks.Length < ChannelCount)
            {
                _peaks = new float[ChannelCount];
            }

            for (int i = 0; i < ChannelCount; i++)
                _peaks[i] = GetFloat((int)InvokeID.ReadPeak, i) * _scale;
        }

        /// <summary>
        /// Returns the value cached by the last CalculatePeaks, which must have run first.
        /// </summary>
        public float ReadPeak(int channel)
        {
            return _peaks[channel];
        }
    }
}
