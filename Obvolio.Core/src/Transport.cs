using System;
using System.Collections.Generic;

namespace Obvolio.Core
{
    /// <summary>
    /// A play position kept by the engine: play, pause and stop, the position in samples and the
    /// time information at that position. Tempo and time signature come from its client (a player,
    /// the metronome or the MIDI clock listener). A transport group keeps the transports of a song
    /// together.
    /// </summary>
    public class Transport : ExecutionNode
    {
        public Transport() : base(Interop.Construct(ObjectID.Transport, IntPtr.Zero))
        {
            // The delegates are kept in fields so they stay alive while native code holds them.
            _onStateChanged = OnStateChanged;
            Invoke(InvokeID.SetOnStateChanged, _onStateChanged);
            _onTimeScaleChanged = FireScaleChanged;
            Invoke(InvokeID.SetOnTimeScaleChanged, _onTimeScaleChanged);
            _onEndOfTrack = OnEndOfTrack;
            Invoke(InvokeID.SetOnEndOfTrack, _onEndOfTrack);
        }

        private enum InvokeID
        {
            AsITransport = 0,
            SetClient = 1,
            Play = 2,
            Pause = 3,
            StopPlay = 4,
            GetState = 5,
            GetTimeInfo = 6,
            SetPosition = 7,
            GetPosition = 8,
            SetPlayMode = 9,
            GetPlayMode = 10,
            SetOnStateChanged = 11,
            SetOnTimeScaleChanged = 12,
            SetOnEndOfTrack = 13,
            RegisterTrigger = 14,
            RevokeTrigger = 15,
            PositionToMicros = 16,
            MicrosToPosition = 17,
            SetTempo = 18,
            SetTimeSignature = 19,
            SetSlaveMode = 20,
        }

        Action _onStateChanged;
        Action _onTimeScaleChanged;
        Action _onEndOfTrack;

        TransportClient _client;
        /// <summary>
        /// The object whose tempo and time signature this transport follows. TransportClient keeps
        /// both sides in step.
        /// </summary>
        public TransportClient Client
        {
            get { return _client; }
            internal set
            {
                _client = value;
                Invoke(InvokeID.SetClient, _client.HandleSafe());
            }
        }

        TransportGroup _transportGroup;
        public TransportGroup TransportGroup
        {
            get { return _transportGroup; }
            set
            {
                if (_transportGroup == value)
                    return;

                if (_transportGroup != null)
                    _transportGroup.RemoveTransport(this);

                _transportGroup = value;

                if (_transportGroup != null)
                    _transportGroup.AddTransport(this);
            }
        }

        public void Play()
        {
            Invoke(InvokeID.Play);
        }

        public void Pause()
        {
            Invoke(InvokeID.Pause);
        }

        public void StopPlay()
        {
            Invoke(InvokeID.StopPlay);
        }

        public TransportState State
        {
            get { return (TransportState)Invoke(InvokeID.GetState).ToInt32(); }
        }

        /// <summary>
        /// Position in samples; read from the engine each time, as it moves while playing.
        /// </summary>
        public long Position
        {
            get { return GetInt64(InvokeID.GetPosition); }
            set { Invoke(InvokeID.SetPosition, value); }
        }

        public TimeInfo TimeInfo
        {
            get
            {
                TimeInfo ti;
                Interop.Interop_InvokeTimeInfo(Handle, (int)InvokeID.GetTimeInfo, out ti);
                return ti;
            }
        }

        TransportPlayMode _playMode;
        public TransportPlayMode PlayMode
        {
            get { return _playMode; }
            set { Invoke(InvokeID.SetPlayMode, (int)(_playMode = value)); }
        }

        TransportSlaveMode _slaveMode;
        public TransportSlaveMode TransportSlaveMode
        {
            get { return _slaveMode; }
            set { Invoke(InvokeID.SetSlaveMode, (int)(_slaveMode = value)); }
        }

        public long ConvertPositionToMicros(long position)
        {
            return GetInt64(InvokeID.PositionToMicros, position);
        }

        public long ConvertMicrosToPosition(long micros)
        {
            return GetInt64(InvokeID.MicrosToPosition, micros);
        }

        public long ConvertMusicalPositionToPosition(MusicalPosition position)
        {
            return Interop.ConvertMusicalPositionToPosition(Handle, ref position);
        }

        List<TransportTrigger> _triggers = new List<TransportTrigger>();

        /// <summary>
        /// The trigger fires as this transport's position reaches it, until it is revoked.
        /// </summary>
        public void RegisterTrigger(TransportTrigger trigger)
        {
            trigger.Transport = this;
            _triggers.Add(trigger);
            Invoke(InvokeID.RegisterTrigger, trigger.Handle);
        }

        public void RevokeTrigger(TransportTrigger trigger)
        {
            if (!_triggers.Remove(trigger))
                return;
            Invoke(InvokeID.RevokeTrigger, trigger.Handle);
            trigger.Transport = null;
        }

        public event Action StateChanged;
        public event Action TimeScaleChanged;
        public event Action EndOfTrack;

        void OnStateChanged()
        {
            StateChanged?.Invoke();
        }

        void OnEndOfTrack()
        {
            EndOfTrack?.Invoke();
        }

        /// <summary>
        /// Tells listeners that the mapping between position and time changed (tempo, time
        /// signature or playback speed).
        /// </summary>
        public void FireScaleChanged()
        {
            TimeScaleChanged?.Invoke();
        }
    }
}
