/*
 * Exposes the on-screen keyboard's controller values to clients. Clients can read a value once,
 * subscribe to changes over a socket connection, and inject MIDI into the keyboard device. Each
 * request is turned into an IValue by ResolveValue. A watch wraps that value in a
 * ControllerWatcher, which stays registered as a listener and pushes "controllerChanged" events
 * under an integer id. That id is later used to unwatch. All watchers live in _watchers and are
 * disposed when the connection closes.
 */
using Obvolio.Core;
using Obvolio.Utils;
using Ease;
using System;
using System.Collections.Generic;

namespace Obvolio.Network
{
    class OnscreenKeyboardEndPointHandler : EndPointHandler
    {
        /// <summary>
        /// Subscribes itself to one IValue for its whole lifetime and relays each change to the
        /// owning handler, tagged with the id the client was given.
        /// </summary>
        class ControllerWatcher : IDisposable, IValueListener
        {
            public ControllerWatcher(OnscreenKeyboardEndPointHandler owner, IValue value, int watcherId)
            {
                _owner = owner;
                _id = watcherId;
                _value = value;
                // Listening starts in the constructor, so a watcher reports changes from the
                // moment it exists until Dispose is called.
                _value.AddListener(this);
            }

            public void Dispose()
            {
                // The null check makes Dispose safe to call twice: the second call finds _value
                // cleared and does nothing.
                if (_value != null)
                {
                    _value.RemoveListener(this);
                    _value = null;
                }
            }

            public int id => _id;

            IValue _value;
            void IValueListener.OnValueChanged(IValue value)
            {
                // Sends the new value together with the watcher id, so a client holding several
                // watches can tell them apart.
                _owner.FireEvent("controllerChanged", new
                {
                    id = _id,
                    value = value.Value,
                });
            }

            OnscreenKeyboardEndPointHandler _owner;
            int _id;
        }

        public OnscreenKeyboardEndPointHandler()
        {
            // The device is captured once when the handler is constructed, and every later request
            // resolves against that same instance.
            _osk = ObvolioApp.Instance.Environment.OnscreenKeyboardDevice;
        }

        public override void OnClose()
        {
            // Each watcher is disposed before the map is cleared, so no listener stays attached to
            // a keyboard value after the connection ends.
            foreach (var v in _watchers)
            {
                v.Value.Dispose();
            }
            _watchers.Clear();
            base.OnClose();
        }

        /// <summary>
        /// Clients send zero-based channels while the keyboard device takes one-based ones, so
        /// channel 0 becomes 1. The controller number is used by the CC, RPN and NRPN kinds.
        /// </summary>
        private IValue ResolveValue(int channel, OnscreenKeyboardControllerKind kind, int controllerNumber)
        {
            switch (kind)
            {
                case OnscreenKeyboardControllerKind.Controller:
                    return _osk.cc(controllerNumber, channel + 1);

                case OnscreenKeyboardControllerKind.FineController:
                    return _osk.finecc(controllerNumber, channel + 1);

                case OnscreenKeyboardControllerKind.ProgramChange:
                    return _osk.program(channel + 1);

                case OnscreenKeyboardControllerKind.BankedProgramChange:
                    return _osk.bankedProgram(channel + 1);

                case OnscreenKeyboardControllerKind.PitchBend:
                    return _osk.pitchBend(channel + 1);

                case OnscreenKeyboardControllerKind.ChannelPressure:
                    return _osk.channelPressure(channel + 1);

                case OnscreenKeyboardControllerKind.RpnCoarse:
                    return _osk.rpnCoarse(controllerNumber, channel + 1);

                case OnscreenKeyboardControllerKind.RpnFine:
                    return _osk.rpnFine(controllerNumber, channel + 1);

                case OnscreenKeyboardControllerKind.NRpnCoarse:
                    return _osk.nrpnCoarse(controllerNumber, channel + 1);

                case OnscreenKeyboardControllerKind.NRpnFine:
                    return _osk.nrpnFine(controllerNumber, channel + 1);
            }
            // Reached only when the switch has no case for the kind, so that kind is reported as
            // unsupported rather than silently ignored.
            throw new InvalidOperationException($"Unsupported on-screen keyboard controller: {kind.ToString()}");
        }

        [HttpPost, HttpRoute("/queryController")]
        private object queryController(int channel, OnscreenKeyboardControllerKind kind, int controller = 0)
        {
            // The controller number defaults to 0 and is ignored by the kinds that take only a
            // channel.
            return new
            {
                value = ResolveValue(channel, kind, controller),
            };
        }

        [HttpPost, HttpRoute("/watchController")]
        private object watch(int channel, OnscreenKeyboardControllerKind kind, int controller = 0)
        {
            // Watching needs a live connection to deliver events, so plain HTTP callers are
            // rejected before any value is resolved.
            if (!IsSocketConnection)
                throw new InvalidOperationException("This endpoint is only available via the Socket API");

            var value = ResolveValue(channel, kind, controller);

            // The id is taken and then the counter is incremented, so ids start at 1 and are
            // unique within this handler. That keeps the dictionary Add below from meeting a
            // duplicate key.
            var watcher = new ControllerWatcher(this, value, _nextWatcherId++);
            _watchers.Add(watcher.id, watcher);
            // The reply includes the current value, so the client has a starting point before the
            // first "controllerChanged" event arrives.
            return new
            {
                id = watcher.id,
                value = value.Value,
            };
        }

        [HttpPost, HttpRoute("/unwatch")]
        private object unwatch(int id)
        {
            if (!IsSocketConnection)
                throw new InvalidOperationException("This endpoint is only available via the Socket API");

            // An unknown or already removed id is ignored, and the empty reply is returned either
            // way.
            if (_watchers.TryGetValue(id, out var existing))
            {
                existing.Dispose();
                _watchers.Remove(id);
            }
            return new { };
        }


        [HttpPost, HttpRoute("/injectMidi")]
        private void injectMidi(object value)
        {
			// Byte-array payloads are sent as a single sysex message; an empty array, or a null or
			// blank value (converted to a null array), is dropped without sending anything.
			if (BindingsEndPointHandler.TryConvertToByteArray(value, out var bin))
			{
				if (bin == null || bin.Length == 0)
					return;

				var inputMidi = MidiEvent.MakeSysex(bin);
				ObvolioApp.Instance.Environment.OnscreenKeyboardDevice.Injector.Inject(inputMidi);
				return;
			}

			// Values that are not byte arrays are read as a controller event: a string is parsed
			// as JSON, and any other object is reparsed into the packet type.
			try
            {
                MidiControllerEventPacket ev;
                if (value is string)
                    ev = Topten.JsonKit.Json.Parse<MidiControllerEventPacket>((string)value);
                else
                    ev = Topten.JsonKit.Json.Reparse<MidiControllerEventPacket>(value);
                // Injects the packet's channel, kind, controller and value as they were parsed,
                // with no conversion of the channel number.
                ObvolioApp.Instance.Environment.OnscreenKeyboardDevice.Injector.Inject(null,
                        false,
                        ev.channel,
                        ev.kind,
                        ev.controller,
                        ev.value,
                        0);
            }
            catch (Exception ex)
            {
                // Any parse or inject failure is logged with the raw value and then surfaces to
                // the caller as an InvalidOperationException carrying the original message.
                Log.Exception($"Unable to convert supplied value to MIDI '{value}'", ex);
                throw new InvalidOperationException("Unable to convert supplied value to MIDI (" + ex.Message + ")");
            }
        }

        OnscreenKeyboardDevice _osk;
        int _nextWatcherId = 1;
        Dictionary<int, ControllerWatcher> _watchers = new Dictionary<int, ControllerWatcher>();
    }
}
