/*
 * An output MIDI port that carries a plugin's MIDI output through a controller hook, then a
 * monitor, then a router. Plugin start connects the hook to the host's matching output port
 * source, and plugin stop disconnects it. Route connection adds all three stages to the owner's
 * execution group, and the final route disconnect removes them.
 */
using Obvolio.Core;
using System.Collections.Generic;

namespace Obvolio.Racks
{
    class PluginMidiPortOut : PluginMidiPort, IObjectWithMidiMonitor, IObjectWithDescription
    {
        public MidiControllerHook _midiControllerHook;
        public MidiRouter _midiOutputRouter;
        public MidiMonitor _midiMonitor;

        /// <summary>
        /// Set by OnPluginStarting. A negative value means no host output port matched, and
        /// OnPluginDidStop then skips disconnecting.
        /// </summary>
        int _pluginPortIndex;

        public PluginMidiPortOut()
        {
            _midiControllerHook = new MidiControllerHook();
            _midiMonitor = new MidiMonitor();
            // The monitor sits inside the chain, between the hook and the router, so monitoring
            // only has to swap its callback.
            _midiMonitor.MidiSource = _midiControllerHook;

            _midiOutputRouter = new MidiRouter();
            _midiOutputRouter.MidiSource = _midiMonitor;
        }

        public override bool IsInput => false;

        internal override void OnPluginStarting()
        {
            // Get the plugin port
            _pluginPortIndex = Owner.PluginHost.FindMidiPort(false, PluginPortName);
            // When no port matches, the hook is left without a source and nothing reaches the
            // router.
            if (_pluginPortIndex < 0)
                return;

            // And connect it
            _midiControllerHook.MidiSource = Owner.PluginHost.GetMidiOutputPortSource(_pluginPortIndex);
        }

        internal override void OnPluginDidStop()
        {
            if (_pluginPortIndex >= 0)
            {
                _midiControllerHook.MidiSource = null;
            }
        }

        internal override void OnRoutesConnecting()
        {
            base.OnRoutesConnecting();
            _midiOutputRouter.DebugName = Name;
            _midiOutputRouter.Group = Owner.ExecutionGroup;
            _midiControllerHook.DebugName = Name;
            _midiControllerHook.Group = Owner.ExecutionGroup;
            _midiMonitor.DebugName = Name;
            _midiMonitor.Group = Owner.ExecutionGroup;
        }

        internal override void OnRoutesDidDisconnect()
        {
            base.OnRoutesDidDisconnect();
        }

        internal override void OnRoutesDidDisconnectFinal()
        {
            base.OnRoutesDidDisconnectFinal();
            // Only the final disconnect removes the stages from the group.
            _midiOutputRouter.Group = null;
            _midiControllerHook.Group = null;
            _midiMonitor.Group = null;
        }

        // Probe
        public IEnumerable<string> EnumProbePointNames()
        {
            return null;
        }

        public int DefaultProbePoint => 0;

        /// <summary>
        /// probePoint is ignored because there is a single tap point, between the hook and the
        /// router.
        /// </summary>
        public void StartMonitoring(int probePoint, System.Action<MidiEvent> callback)
        {
            _midiMonitor.Callback = callback;
        }

        public void StopMonitoring(int probePoint)
        {
            _midiMonitor.Callback = null;
        }
    }
}
