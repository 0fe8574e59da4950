/*
 * A rack MIDI port wires a fixed chain in the constructor: muxer, then gate, filter, controller
 * hook and router, each stage taking the previous one as its MIDI source. Start puts every stage
 * into the rack's input or output execution group and names it after the port; for an input port
 * it also feeds the loopback muxer into the main muxer. Stopped reverses this. The port acts as
 * its own binding class and bindable instance, offering omni and 16 channel binding points. Its
 * monitor can tap the filter before or after filtering.
 */
using System;
using System.Collections.Generic;
using Obvolio.Core;

namespace Obvolio.Racks
{
    public class RackMidiPort : RackPort, Obvolio.Ports.IMidiPort, IBindingClass, IBindableMidiSource, IBindable, IObjectWithMidiMonitor
    {
	    /// <summary>
	    /// Fixes the order of the stages; the router is the last stage, and ReadActivity reads from
	    /// it.
	    /// </summary>
	    public RackMidiPort()
	    {
		    _midiGate.MidiSource = _midiMuxer;
		    _midiFilter.MidiSource = _midiGate;
		    _midiControllerHook.MidiSource = _midiFilter;
		    _midiRouter.MidiSource = _midiControllerHook;
	    }

        /// <summary>
        /// KeepInstance makes loaded settings go into the filter already wired between the gate and
        /// the controller hook.
        /// </summary>
        [Topten.JsonKit.Json("midiFilter", KeepInstance = true)]
        private MidiFilter _midiFilter = new MidiFilter();
        MidiControllerHook _midiControllerHook = new MidiControllerHook();
        MidiGate _midiGate = new MidiGate();
        MidiMonitor _midiMonitor = new MidiMonitor();
        /// <summary>
        /// Added as an input of the main muxer only for input ports, in Start, and removed again in
        /// Stopped.
        /// </summary>
        MidiMuxer _loopMuxer = new MidiMuxer(true) {ExecuteMidiInputs = false};
        MidiMuxer _midiMuxer = new MidiMuxer(true);
        MidiRouter _midiRouter = new MidiRouter();
        /// <summary>
        /// These two values are only stored and read back through IMidiPort; nothing else in this
        /// class uses them.
        /// </summary>
        ushort _channelMask;
        bool _enabled = true;


        #region IMidiPort
        bool Ports.IMidiPort.IsSource => IsInput;
        public MidiControllerHook MidiControllerHook => _midiControllerHook;
        public MidiMuxer MidiMuxer => _midiMuxer;
        public MidiMuxer LoopMuxer => _loopMuxer;
        public MidiRouter MidiRouter => _midiRouter;
        public MidiGate MidiGate => _midiGate;
        #endregion

        #region Implementation

        /// <summary>
        /// Owner must be set before this is called. Input ports run in the rack's input execution
        /// group, output ports in its output group.
        /// </summary>
        internal void Start()
        {
            var erack = Owner;

            var exegroup = IsInput ? erack.InputExecutionGroup : erack.OutputExecutionGroup;

            _midiRouter.Group = exegroup;
            _midiRouter.DebugName = Name;

            _midiControllerHook.Group = exegroup;
            _midiControllerHook.DebugName = Name;

            _midiMonitor.Group = exegroup;
            _midiMonitor.DebugName = Name;

            _midiFilter.Group = exegroup;
            _midiFilter.DebugName = Name;

            _midiGate.Group = exegroup;
            _midiGate.DebugName = Name;

            _midiMuxer.Group = exegroup;
            _midiMuxer.DebugName = Name;

            // The loopback muxer joins the chain only on input ports, and it shares the same
            // group.
            if (IsInput)
            {
                _midiMuxer.Inputs.Add(_loopMuxer);
                _loopMuxer.Group = exegroup;
                _loopMuxer.DebugName = Name + " Loopback";
            }
        }

        /// <summary>
        /// The loopback muxer leaves its group before it is taken out of the main muxer's inputs.
        /// Every stage, the monitor included, has its group cleared.
        /// </summary>
        internal void Stopped()
        {
            if (IsInput)
            {
                _loopMuxer.Group = null;
                _midiMuxer.Inputs.Remove(_loopMuxer);
            }

            _midiControllerHook.Group = null;
            _midiFilter.Group = null;
            _midiMonitor.Group = null;
            _midiMuxer.Group = null;
            _midiRouter.Group = null;
            _midiGate.Group = null;
        }

        /// <summary>
        /// Activity is read from the router, the last stage, so it reflects MIDI after the gate and
        /// the filter.
        /// </summary>
        public MidiActivityLevel ReadActivity()
        {
            if (_midiRouter != null)
                return _midiRouter.ReadActivity();
            else
                return MidiActivityLevel.None;
        }

        bool Ports.IMidiPort.Enabled
        {
            get => _enabled;
            set { _enabled = value; }
        }

        bool Ports.IMidiPort.Default
        {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        string Ports.IMidiPort.Name
        {
            get => Name;
            set => Name = value;
        }

        ushort Ports.IMidiPort.ChannelMask
        {
            get => _channelMask;
            set => _channelMask = value;
        }

        List<string> Ports.IMidiPort.GetAssignments(object config)
        {
            throw new NotImplementedException();
        }

        void Ports.IMidiPort.SetAssignments(object config, List<string> value)
        {
            throw new NotImplementedException();
        }

        string Ports.IMidiPort.Aliases
        {
            get => Aliases;
            set => Aliases = value;
        }

        MidiFilter Ports.IMidiPort.MidiFilter => _midiFilter;

        /// <summary>
        /// Input and output ports get different binding class names, for example
        /// "rackMidiInPort.Keys" versus "rackMidiOutPort.Keys".
        /// </summary>
        string IBindingClass.Name => IsInput ? "rackMidiInPort." + Name : "rackMidiOutPort." + Name;

        string IBindingClass.DisplayName => ((IBindable) this).DisplayName;

        IEnumerable<string> IBindingClass.AliasNames => AliasNames;

        bool IBindingClass.IsSource => IsInput;

        bool IBindingClass.IsTarget => false;

        /// <summary>
        /// With no index dimensions there is nothing to parameterize, and CreateInstance hands back
        /// the port itself.
        /// </summary>
        int IBindingClass.GetIndexCount() => 0;

        string IBindingClass.GetIndexDisplayName(int index)
        {
            throw new NotImplementedException();
        }

        IEnumerable<object> IBindingClass.GetIndexValues(int index, object[] currentValues)
        {
            throw new NotImplementedException();
        }

        string IBindingClass.FormatIndex(int index, object indexValue, bool parsable)
        {
            throw new NotImplementedException();
        }

        object IBindingClass.ParseIndex(int index, string indexValue)
        {
            throw new InvalidOperationException();
        }

        IBindable IBindingClass.CreateInstance(object[] indicies)
        {
            return this;
        }

        IBindingClass IBindable.Class => this;

        MidiControllerHook IBindableMidiSource.GetMidiControllerHook()
        {
            return _midiControllerHook;
        }

        string IBindable.DisplayName => Translation.T("Rack: ") + Name;

        string IBindable.GetBindingPointPickerTitle(bool target)
        {
            return Translation.T("MIDI Channel");
        }

        /// <summary>
        /// Returns points only when sources are asked for: -1 stands for omni, and ids 0 to 15 are
        /// labelled Ch1 to Ch16. Asking for targets alone returns nothing.
        /// </summary>
        IEnumerable<BindingPoint> IBindable.GetBindingPoints(bool sources, bool targets)
        {
            if (sources)
            {
                yield return new BindingPoint(-1, "omni", Translation.T("Omni"), BindingPointKind.MidiChannel);
                for (int i = 0; i < 16; i++)
                {
                    yield return new BindingPoint(i, string.Format("Ch{0}", i + 1), string.Format("Ch: {0}", i + 1), BindingPointKind.MidiChannel);
                }
            }

        }

        /// <summary>
        /// The position of each name is the probe point number: 0 for before the filter, 1 for
        /// after it.
        /// </summary>
        public IEnumerable<string> EnumProbePointNames()
        {
            yield return Translation.T("Pre MIDI Filter");
            yield return Translation.T("Post MIDI Filter");
        }

        /// <summary>
        /// Monitoring taps the post-filter output unless asked otherwise.
        /// </summary>
        public int DefaultProbePoint => 1;

        /// <summary>
        /// Probe 0 taps the filter's pre-monitor source, and any other value taps the post-monitor
        /// source. A new call replaces the earlier tap and callback.
        /// </summary>
        public void StartMonitoring(int probePoint, Action<MidiEvent> callback)
        {
            _midiMonitor.MidiSource = probePoint == 0 ? _midiFilter.PreMonitorSource : _midiFilter.PostMonitorSource;
            _midiMonitor.Callback = callback;
        }

        /// <summary>
        /// Clears the single tap and callback whichever probe point is passed.
        /// </summary>
        public void StopMonitoring(int probePoint)
        {
            _midiMonitor.MidiSource = null;
            _midiMonitor.Callback = null;
        }
        #endregion
    }
}
