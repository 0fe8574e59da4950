/*
 * An input MIDI port of a plugin, built as a fixed chain: muxer, then router, then the router's
 * single plugin route, then the MIDI filter, then the program-change hook. When the plugin starts,
 * the hook becomes the source for the host's matching input port. Route callbacks add the muxer
 * and router to the owner's execution group. Plugin start and stop do the same for the filter,
 * hook and monitor, and connect or disconnect the host port. The filter's automation target is set
 * on plugin load and cleared on unload. The monitor can tap the chain either before or after the
 * filter.
 */
using Obvolio.Core;
using System.Collections.Generic;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    public class PluginMidiPortIn : PluginMidiPort, IObjectWithMidiMonitor, IObjectWithDescription, IObjectWithMidiFilter
    {
        MidiMuxer _midiInputMuxer;
        MidiRouter _midiInputRouter;
        MidiMonitor _midiMonitor;
        /// <summary>
        /// -1 means no host port was matched, and OnPluginDidStop checks for this before it
        /// disconnects anything.
        /// </summary>
        int _pluginPortIndex = -1;
        MidiRouterEntry _pluginRoute;
        MidiControllerHook _programChangeHook;
        MidiControllerHookEntry _programChangeHookEntry;

        /// <summary>
        /// KeepInstance makes JSON load the saved settings into the filter created in the
        /// constructor, so the callbacks and source wiring set there remain in place after loading.
        /// </summary>
        [Json("midiFilter", KeepInstance = true)]
        MidiFilter _midiFilter;

        public PluginMidiPortIn()
        {
            _midiInputMuxer = new MidiMuxer(true);
            _midiInputRouter = new MidiRouter();
            _midiMonitor = new MidiMonitor();
            _pluginRoute = new MidiRouterEntry();
            _midiFilter = new MidiFilter();
            // Filter edits mark the owning plugin as modified with the PluginMidiFilter source.
            // Both callbacks do nothing while the port has no owner.
            _midiFilter.Modified = () =>
            {
                Owner?.OnModified(false, ModifySource.PluginMidiFilter);
            };
            _midiFilter.IsActiveChanged = () =>
            {
                Owner?.OnIsMidiFilterActiveChanged();
            };

            _programChangeHook = new MidiControllerHook();

            // The wiring order is muxer, router, _pluginRoute, filter, program-change hook. The
            // hook is the end of the chain that the host port reads from.
            _midiInputRouter.MidiSource = _midiInputMuxer;
            _midiInputRouter.Entries.Add(_pluginRoute);
            // Name has not been set when the constructor runs, so this label has no port name.
            // OnPluginStarting later sets DebugName to Name.
            _midiMonitor.DebugName = $"Midi Monitor for Plugin port {Name}";
            _midiFilter.MidiSource = _pluginRoute;
            _programChangeHook.MidiSource = _midiFilter;
        }

        public override bool IsInput => true;

        public MidiRouter Router
        {
            get {  return _midiInputRouter; }
        }

        public MidiMuxer Muxer
        {
            get { return _midiInputMuxer; }
        }

        protected override void OnOwnerChanged()
        {
            base.OnOwnerChanged();
            // The hook is only set up for a non-null owner, because SetupProgramChangeHook reads
            // Owner's settings.
            if (Owner != null)
            {
                SetupProgramChangeHook();
            }
        }

        /// <summary>
        /// Adds a single hook entry when the owner's SwitchPresetOnProgramChange is on and no entry
        /// exists yet. Removes and disposes the entry when the setting is off. Calling it again
        /// with the same setting changes nothing. Owner must not be null.
        /// </summary>
        internal void SetupProgramChangeHook()
        {
            // Add or remove the handler
            if (Owner.SwitchPresetOnProgramChange)
            {
                if (_programChangeHookEntry == null)
                {
                    _programChangeHookEntry = new MidiControllerHookEntry()
                    {
                        Kind = MidiControllerEventKind.ProgramChange,
                        Controller = 0x808080,
                        RoutingMode = MidiHookRoutingMode.HookAndDiscard,
                        Callback = OnMidiProgramChange,
                    };
                    _programChangeHook.Entries.Add(_programChangeHookEntry);
                }
            }
            else
            {
                if (_programChangeHookEntry != null)
                {
                    _programChangeHook.Entries.Remove(_programChangeHookEntry);
                    _programChangeHookEntry.Dispose();
                    _programChangeHookEntry = null;
                }
            }
        }

        private void OnMidiProgramChange(MidiControllerEvent e)
        {
            // Get the owning plugin
            if (Owner == null)
                return;

            var host = Owner.PluginHost;
            if (host == null)
                return;

            // Only values inside the host's program range are applied. With 8 programs, a value of
            // 7 selects the last program and a value of 8 is ignored.
            if (e.Value >= 0 && e.Value < host.ProgramCount)
                host.SelectedProgram = e.Value;
        }

        public MidiFilter MidiFilter => _midiFilter;

        internal override void OnPluginLoaded()
        {
            base.OnPluginLoaded();
            // The filter's automation target is the plugin's AutomationRouter only while the
            // plugin is loaded. OnPluginUnloading clears it again.
            MidiFilter.AutomationTarget = Owner.AutomationRouter;
        }

        internal override void OnPluginUnloading()
        {
            base.OnPluginUnloading();
            MidiFilter.AutomationTarget = null;
        }

        internal override void OnPluginStarting()
        {
            // Find the plugin port
            _pluginPortIndex = Owner.PluginHost.FindMidiPort(true, PluginPortName);
            // If the host has no MIDI input named PluginPortName, nothing is connected or grouped.
            // The index stays negative, so OnPluginDidStop does nothing.
            if (_pluginPortIndex < 0)
                return;

            // Get the port object
            var target = Owner.PluginHost.GetMidiInputPortTarget(_pluginPortIndex);
            // The host port takes its events from the program-change hook at the end of the chain,
            // so the filter and hook act on events before the plugin receives them.
            target.MidiSource = _programChangeHook;

            // Apply execution graph
            _midiMonitor.Group = Owner.ExecutionGroup;
            _midiMonitor.DebugName = Name;

            _midiFilter.Group = Owner.ExecutionGroup;
            _midiFilter.DebugName = Name;

            _programChangeHook.Group = Owner.ExecutionGroup;
            _programChangeHook.DebugName = Name;
        }

        internal override void OnPluginDidStop()
        {
            // If connected to plugin endpoint, disconnect now
            if (_pluginPortIndex >= 0)
            {
                // Disconnect
                _programChangeHook.Group = null;
                _midiFilter.Group = null;
                _midiMonitor.Group = null;

                var target = Owner.PluginHost.GetMidiInputPortTarget(_pluginPortIndex);
                target.MidiSource = null;
            }
        }


        internal override void OnRoutesConnecting()
        {
            base.OnRoutesConnecting();
            _midiInputRouter.DebugName = Name;
            // The muxer and router join the execution group when routes connect, separately from
            // the filter stages, which join when the plugin starts.
            _midiInputRouter.Group = Owner.ExecutionGroup;
            _midiInputMuxer.DebugName = Name;
            _midiInputMuxer.Group = Owner.ExecutionGroup;
        }

        internal override void OnRoutesDidDisconnect()
        {
            base.OnRoutesDidDisconnect();
        }

        internal override void OnRoutesDidDisconnectFinal()
        {
            base.OnRoutesDidDisconnectFinal();
            // Only the final disconnect callback removes them from the group;
            // OnRoutesDidDisconnect leaves them in place.
            _midiInputMuxer.Group = null;
            _midiInputRouter.Group = null;
        }

        // Probe
        public IEnumerable<string> EnumProbePointNames()
        {
            yield return Translation.T("Pre MIDI Filter");
            yield return Translation.T("Post MIDI Filter");
        }

        /// <summary>
        /// The default, index 1, is "Post MIDI Filter"; index 0 is "Pre MIDI Filter".
        /// </summary>
        public int DefaultProbePoint => 1;

        void IObjectWithMidiMonitor.StartMonitoring(int probePoint, System.Action<MidiEvent> callback)
        {
            // Any probePoint other than 0 taps after the filter. Starting again replaces the
            // previous source and callback.
            _midiMonitor.MidiSource = probePoint == 0 ? _midiFilter.PreMonitorSource : _midiFilter.PostMonitorSource;
            _midiMonitor.Callback = callback;
        }

        void IObjectWithMidiMonitor.StopMonitoring(int probePoint)
        {
            // probePoint is ignored, and the one monitor is fully detached.
            _midiMonitor.MidiSource = null;
            _midiMonitor.Callback = null;
        }

        MidiFilter IObjectWithMidiFilter.MidiFilter => _midiFilter;
    }
}
