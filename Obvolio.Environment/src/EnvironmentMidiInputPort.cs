/*
 * Builds and tears down the MIDI input chain for one environment input port, and exposes that
 * chain as a bindable MIDI source. Start adds a new router entry to each named device's input
 * router. It merges those entries, plus the loop muxer, in a device muxer, then passes the stream
 * through an optional channel-select filter, the port's MidiFilter, the controller hook, the
 * recorder hook and the port's router. The monitor is fed from the filter's post-monitor output.
 * Stop reverses this, and returns early unless Start has built the device muxer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Core;
using Topten.JsonKit;
using static Obvolio.Translation;

namespace Obvolio
{
    public class EnvironmentMidiInputPort : EnvironmentMidiPort
        , IBindingClass
        , IBindableMidiSource
    {
        public EnvironmentMidiInputPort()
        {
            _controllerHook = new MidiControllerHook();
            _router = new MidiRouter();
            _loopMuxer.ExecuteMidiInputs = false;
        }

        MidiControllerHook _controllerHook;
        public MidiControllerHook MidiControllerHook { get { return _controllerHook; } }

        MidiRouter _router;
        public MidiRouter MidiRouter { get { return _router; } }

        MidiMuxer _loopMuxer = new MidiMuxer(true);
        public MidiMuxer LoopMuxer { get { return _loopMuxer; } }

        /// <summary>
        /// Holds one bit per MIDI channel. The default of 0xFFFF passes all sixteen channels, and
        /// with that value Start builds no channel filter at all.
        /// </summary>
        [Json("channelMask")]
        ushort _channelMask = 0xFFFF;
        public override ushort ChannelMask
        {
            get { return _channelMask; }
            set { _channelMask = value; }
        }

        /// <summary>
        /// Start copies this value into each device entry it creates, so a change takes effect only
        /// at the next Start.
        /// </summary>
        [Json("routeMidiClock")]
        bool _routeMidiClock;
        public bool RouteMidiClock
        {
            get { return _routeMidiClock; }
            set { _routeMidiClock = value; }
        }

        MidiRecorderHook _recorderHook = new MidiRecorderHook();
        public override MidiRecorderHook RecorderHook { get { return _recorderHook; } }


        /// <summary>
        /// The router is created in the constructor, so the None branch is reached only if the
        /// router is somehow null.
        /// </summary>
        public override MidiActivityLevel ReadActivity()
        {
            if (_router == null)
                return MidiActivityLevel.None;

            return _router.ReadActivity();
        }

        /*
         * Raw MIDI flow diagram
         * 
         *   For each device (HardwareMidiInDevice->MidiRouter)-\
         *                                                       --> MidiMuxer --> ChannelMask MidiFilter --> MidiMonitor
         *                                      LoopMuxer -------/                    |                        |
         *                                                                            1                        2
         *                                                                   MidiControllerHook --> MidiRecorderHook --> MidiRouter --> Control Action
         *                                                                                                                  |
         *                                                                                                                  3
         */
        internal void Start(Environment env, ExecutionGroup group)
        {
            // Connect state
            _router.DebugName = Name;
            _loopMuxer.DebugName = Name;
            _recorderHook.DebugName = Name;

            // Create muxer
            _deviceMuxer = new MidiMuxer(false);
            // A new device muxer is built on every Start. Stop checks whether it is null to know
            // whether the chain is live.
            _deviceMuxer.DebugName = Name;

            // Connect device routers to muxer
            foreach (var deviceName in MidiDevices)
            {
                // Each entry takes all sixteen channels from its device, because channel
                // restriction happens later in the channel filter. The entry is placed both in the
                // device router's Entries and in the muxer's Inputs, and Stop uses that pairing to
                // detach it through the entry's Owner.
                var deviceRouter = env.GetMidiInRouter(deviceName);
                var sourceEntry = new MidiRouterEntry() { SourceChannelMask = 0xFFFF, RouteMidiClock = _routeMidiClock };
                deviceRouter.Entries.Add(sourceEntry);
                _deviceMuxer.Inputs.Add(sourceEntry);
            }
            // The loop muxer is the only input that is not a router entry. Stop skips it by
            // reference and casts every other input to MidiRouterEntry.
            _deviceMuxer.Inputs.Add(_loopMuxer);

            // Create channel filter and input filter
            if (Edition.Has(Feature.PortFilter) && _channelMask != 0xFFFF)
            {
                // This filter exists only when the edition has PortFilter and the mask excludes at
                // least one channel. For example, 0x0001 builds a filter that selects one channel,
                // while 0xFFFF leaves the device muxer feeding the port's MidiFilter directly.
                _channelFilter = new MidiFilter();
                _channelFilter.Items.Add(new MidiFilterItemChannelSelect
                {
                    SourceChannels = _channelMask,
                });
                _channelFilter.MidiSource = _deviceMuxer;
                MidiFilter.MidiSource = _channelFilter;
            }
            else
            {
                MidiFilter.MidiSource = _deviceMuxer;
            }

            // Connect 
            _controllerHook.MidiSource = MidiFilter;
            // The links run from downstream to upstream: controller hook, then recorder hook, then
            // router. As a result, controller handling sees events before they are recorded and
            // routed.
            _recorderHook.MidiSource = _controllerHook;
            _router.MidiSource = _recorderHook;
            MidiMonitor.MidiSource = MidiFilter.PostMonitorSource;

            // Set track name
            _recorderHook.TrackName = Name;

            // Assign to config
            _router.Group = group;
            // Every object in the chain joins the same execution group. Stop clears these groups
            // before it disconnects anything.
            _recorderHook.Group = group;
            _controllerHook.Group = group;
            MidiMonitor.Group = group;
            MidiFilter.Group = group;
            if (_channelFilter!=null)
                _channelFilter.Group = group;
            _deviceMuxer.Group = group;
            _loopMuxer.Group = group;
        }

        internal void Stop()
        {
            // Calling Stop before Start, or calling it twice, does nothing because the device
            // muxer is null.
            if (_deviceMuxer == null)
                return;

            // Unassign from config
            _loopMuxer.Group = null;
            _deviceMuxer.Group = null;
            if (_channelFilter != null)
                _channelFilter.Group = null;
            MidiFilter.Group = null;
            MidiMonitor.Group = null;
            _controllerHook.Group = null;
            _recorderHook.Group = null;
            _router.Group = null;

            // Remove routers from device muxer and dispose
            foreach (var e in _deviceMuxer.Inputs.Where(x => x != _loopMuxer).Cast<MidiRouterEntry>())
            {
                // Each device entry is removed from the router that owns it before it is disposed.
                // Without this step, the device router would keep feeding a dead entry.
                e.Owner.Entries.Remove(e);
                e.Dispose();
            }

            // Disconnect
            _controllerHook.MidiSource = null;
            _recorderHook.MidiSource = null;
            _router.MidiSource = null;
            MidiFilter.MidiSource = null;
            MidiMonitor.MidiSource = null;
            if (_channelFilter != null)
            {
                _channelFilter.MidiSource = null;
                // The channel filter is nulled so the next Start decides again, from the mask at
                // that time, whether a filter is needed.
                _channelFilter.Dispose();
                _channelFilter = null;
            }

            // Dispose
            if (_deviceMuxer != null)
            {
                // Nulling the device muxer marks the port as stopped. It also makes GetMidiSource
                // return null.
                _deviceMuxer.Dispose();
                _deviceMuxer = null;
            }
        }

        // IBindable
        IBindingClass IBindable.Class
        {
            get { return this; }
        }

        public string DisplayName
        {
            get { return Name; }
        }

        public string GetBindingPointPickerTitle(bool target)
        {
            return T("MIDI Channel");
        }

        public IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
        {
            if (sources)
            {
                // Offered only for sources, since this port is never a target. Omni uses index -1,
                // and indices 0 to 15 are labelled Ch1 to Ch16.
                yield return new BindingPoint(-1, "omni", T("Omni"), BindingPointKind.Midi);
                for (int i = 0; i < 16; i++)
                {
                    yield return new BindingPoint(i, $"Ch{i+1}", $"Ch: {i + 1}", BindingPointKind.Midi);
                }

            }
        }

        MidiFilter _channelFilter;
        MidiMuxer _deviceMuxer;
        public MidiMuxer GetMidiSource()
        {
            // Returns the merged stream before any channel or user filtering. The result is null
            // outside a Start/Stop run.
            return _deviceMuxer;
        }

        public MidiControllerHook GetMidiControllerHook()
        {
            return _controllerHook;
        }

        // IBindingClass
        string IBindingClass.Name
        {
            // The binding class name is this prefix followed by the port name, so renaming the
            // port changes the name.
            get { return $"globalMidiInPort.{Name}"; }
        }

        string IBindingClass.DisplayName
        {
            get { return DisplayName; }
        }

        IEnumerable<string> IBindingClass.AliasNames
        {
            get { return AliasNames; }
        }

        bool IBindingClass.IsSource
        {
            get { return true;  }
        }

        bool IBindingClass.IsTarget
        {
            get { return false; }
        }

        int IBindingClass.GetIndexCount()
        {
            // The class has no indices, so every index accessor below throws.
            return 0;
        }

        string IBindingClass.GetIndexDisplayName(int index)
        {
            throw new InvalidOperationException();
        }

        IEnumerable<object> IBindingClass.GetIndexValues(int index, object[] currentValues)
        {
            throw new InvalidOperationException();
        }

        string IBindingClass.FormatIndex(int index, object indexValue, bool parsable)
        {
            throw new InvalidOperationException();
        }

        object IBindingClass.ParseIndex(int index, string indexValue)
        {
            throw new InvalidOperationException();
        }

        IBindable IBindingClass.CreateInstance(object[] indicies)
        {
            // The port acts as both its binding class and its only instance.
            return this;
        }

        protected override IMidiSource GetMonitorProbePoint(int probePoint)
        {
            // When a channel filter exists, probe point 0 reads the stream before channel
            // selection. Otherwise the base class returns the MidiFilter's pre-monitor source for
            // point 0 and its post-monitor source for any other point.
            if (probePoint == 0 && _channelFilter != null)
            {
                return _channelFilter.PreMonitorSource;
            }

            return base.GetMonitorProbePoint(probePoint);
        }
    }
}
