/*
 * Reports the master transport's play state, time signature and tempo, and starts, pauses or stops
 * playback. OnOpen subscribes to the environment's transport, time signature and tempo events, and
 * OnClose removes the same handlers. Each handler compares the current value with the last one
 * sent and fires an event only on a real change. Get records the current values as that baseline.
 * When no master transport exists, values fall back to stopped, 0 or the default TimeInfo.
 */
using Obvolio.Core;
using Ease;

namespace Obvolio.Network
{
    class TransportEndPointHandler : EndPointHandler
    {
        /// <summary>
        /// The value -1 ensures that the first time signature check fires for any non-negative
        /// signature.
        /// </summary>
        int _lastTimeSigNum = -1;
        int _lastTimeSigDen = -1;
        TransportState _lastState;
        double _lastTempo;

        public override void OnOpen()
        {
            ObvolioApp.Instance.Environment.MasterTransportStateChanged += OnTransportStateChanged;
            ObvolioApp.Instance.Environment.Engine.MasterTimeSignatureChanged += OnTimeSignatureChanged;
            ObvolioApp.Instance.Environment.Engine.MasterTempoChanged += OnTempoChanged;
        }

        public override void OnClose()
        {
            ObvolioApp.Instance.Environment.MasterTransportStateChanged -= OnTransportStateChanged;
            ObvolioApp.Instance.Environment.Engine.MasterTimeSignatureChanged -= OnTimeSignatureChanged;
            ObvolioApp.Instance.Environment.Engine.MasterTempoChanged -= OnTempoChanged;
        }

        void OnTransportStateChanged()
        {
            if (CurrentState!=_lastState)
            {
                _lastState=CurrentState;
                FireEvent("stateChanged", new 
                    {
                        state=_lastState.ToString().ToLowerInvariant()
                    });
            }
        }

        void OnTimeSignatureChanged()
        {
            // A default TimeInfo stands in when there is no transport, so the comparison still
            // runs.
            var ti = new TimeInfo();
            if (ObvolioApp.Instance.Environment.MasterTransport!=null)
                ti = ObvolioApp.Instance.Environment.MasterTransport.TimeInfo;

            // A change in either the numerator or the denominator sends both values together.
            if (ti.timeSigNumerator!=_lastTimeSigNum || ti.timeSigDenominator!=_lastTimeSigDen)
            {
                _lastTimeSigNum = ti.timeSigNumerator;
                _lastTimeSigDen = ti.timeSigDenominator;
                FireEvent("timeSigChanged", new 
                    {
                        num=_lastTimeSigNum,
                        den = _lastTimeSigDen
                    });
            }
        }

        void OnTempoChanged()
        {
            // With no transport, the tempo is reported as 0.
            var tempo = 0.0;
            if (ObvolioApp.Instance.Environment.MasterTransport != null)
                tempo = ObvolioApp.Instance.Environment.MasterTransport.TimeInfo.tempo;

            if (tempo!=_lastTempo)
            {
                _lastTempo=tempo;
                FireEvent("tempoChanged", new 
                    {
                        tempo=_lastTempo
                    });
            }
        }

        TransportState CurrentState
        {
            get
            {
                var transport = ObvolioApp.Instance.Environment.MasterTransport;
                if (transport!=null)
                    return transport.State;

                return TransportState.Stopped;
            }
        }

        [HttpGet, HttpRoute("/")]
        object Get()
        {
            // This returns placeholder values without touching the last-sent fields, so the next
            // real value still raises an event.
            if (ObvolioApp.Instance.Environment.MasterTransport==null)
            {
                return new {

                    state="stopped",
                    timeSigNum=0,
                    timeSigDen=0,
                    tempo = 0
                };
            }

            var ti = ObvolioApp.Instance.Environment.MasterTransport.TimeInfo;
            // Recording what was returned stops the change handlers from echoing the same values
            // as events right away.
            _lastTimeSigDen = ti.timeSigDenominator;
            _lastTimeSigNum = ti.timeSigNumerator;
            _lastTempo = ti.tempo;
            _lastState = CurrentState;
            return new 
            {
                state=_lastState.ToString().ToLowerInvariant(),
                timeSigNum=_lastTimeSigNum,
                timeSigDen=_lastTimeSigDen,
                tempo = _lastTempo
            };
        }

        [HttpPost, HttpRoute("/play")]
        void Play()
        {
            // Play, pause and stop have no effect while there is no master transport.
            ObvolioApp.Instance.Environment.MasterTransport?.Play();
        }

        [HttpPost, HttpRoute("/pause")]
        void Pause()
        {
            ObvolioApp.Instance.Environment.MasterTransport?.Pause();
        }

        [HttpPost, HttpRoute("/stop")]
        void Stop()
        {
            ObvolioApp.Instance.Environment.MasterTransport?.StopPlay();
        }
    }
}
