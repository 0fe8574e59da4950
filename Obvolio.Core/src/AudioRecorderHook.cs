/*
 * Wraps an engine hook that connects one audio source to a recorder, with auto-record and track
 * name settings forwarded by each setter. Owner is set and cleared by the recorder's Inputs list
 * callbacks.
 */
using System;
using Obvolio.Utils;

namespace Obvolio.Core
{
    public class AudioRecorderHook : InteropObject
    {
        enum InvokeID
        {
            SetAudioSource,
            SetAutoRecord,
            SetTrackName
        }

        public AudioRecorderHook() : base(Interop.Construct(ObjectID.AudioRecorderHook, IntPtr.Zero))
        {
        }

        public AudioRecorder Owner;

        IAudioSource _audioSource;
        public IAudioSource AudioSource
        {
            get { return _audioSource; }
            set
            {
                _audioSource = value;
                // A null source is sent as a zero handle.
                Invoke((int)InvokeID.SetAudioSource, _audioSource == null ? IntPtr.Zero : _audioSource.ItfHandle);
            }
        }

        bool _autoRecord;
        public bool AutoRecord
        {
            get { return _autoRecord; }
            set
            {
                _autoRecord = value;
                Invoke((int)InvokeID.SetAutoRecord, value);
            }
        }

        string _trackName;
        public string TrackName
        {
            get { return _trackName; }
            set
            {
                _trackName = value;
                Invoke((int)InvokeID.SetTrackName, value);
            }
        }
    }
}
