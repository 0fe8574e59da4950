/*
 * Connects a song to external MIDI clock in both directions: a MidiClockListener supplies a
 * transport that can follow incoming clock, and a MidiClockGenerator sends clock from whatever
 * transport is currently the song's master. The listener mirrors the metronome's time signature
 * and passes clock through to the generator. The generator is re-pointed each time the master
 * transport changes.
 */
using Obvolio.Core;

using System;
using System.Linq;

namespace Obvolio.Racks
{
    public class MidiClock : IObjectWithTransport
    {
        private Song _owner;

        public MidiClock(Song owner)
        {
            _owner = owner;
            // Needs the song's Metronome to exist already; Song creates it before the MidiClock.
            _owner.Metronome.TimeSignatureChanged += () =>
            {
                _midiClockListener.SetTimeSignature(_owner.Metronome.TimeSignature.Numerator, _owner.Metronome.TimeSignature.Denominator);
            };

            // Lets clock received by the listener flow straight to the generator.
            _midiClockListener.PassthroughDevice = _midiClockGenerator;
            _owner.TransportManager.TransportGroup.MasterTransportChanged += ConnectMidiClockGenerator;

            ConnectMidiClockGenerator();
        }

        /// <summary>
        /// Drives the generator from the current master; the master may be null, and passthrough is
        /// on only when the master is this listener's transport.
        /// </summary>
        void ConnectMidiClockGenerator()
        {
            var master = _owner.TransportManager.TransportGroup.MasterTransport;
            _midiClockGenerator.Transport = master;
            _midiClockGenerator.PassThrough = (master != null && master.Client is MidiClockListener);
        }

		#region Environment

        MidiClockListener _midiClockListener = new MidiClockListener();
        /// <summary>
        /// Registers both devices with the environment and then assigns execution groups;
        /// DisconnectEnvironment undoes this in reverse order.
        /// </summary>
        internal void ConnectEnvironment()
        {
            // Connect to environment
            var environment=_owner.Environment;
            environment.ConnectMidiClockListener(_midiClockListener);
            environment.ConnectMidiClockTargets(_midiClockGenerator);

            _midiClockGenerator.Group = environment.OutputExecutionGroup;
            _midiClockListener.Sensitivity = environment.MidiClockSensitivity;
            _midiClockListener.Group = environment.InputExecutionGroup;
            _midiClockListener.Transport.Group = environment.InputExecutionGroup;
        }

        internal void DisconnectEnvironment()
        {
            _midiClockGenerator.Group = null;
            _midiClockListener.Group = null;
            _midiClockListener.Transport.Group = null;

            // Disconnect from environment
            var environment=_owner.Environment;
            environment.DisconnectMidiClockListener(_midiClockListener);
            environment.DisconnectMidiClockTargets(_midiClockGenerator);
        }

        #endregion

        MidiClockGenerator _midiClockGenerator = new MidiClockGenerator();

        #region IObjectWithTransport Members

        Transport IObjectWithTransport.GetTransport()
        {
            return _midiClockListener.Transport;
        }

        string IObjectWithTransport.GetTransportId()
        {
            return "midiClock";
        }

        string IObjectWithTransport.GetTransportDisplayName()
        {
            return Translation.T("Sync. to MIDI Clock");
        }

        void IObjectWithTransport.OnSetMaster()
        {
        }

        void IObjectWithTransport.OnLostMaster()
        {
        }

        #endregion

    }
}
