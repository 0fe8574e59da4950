/*
 * Supplies the MIDI output of a media player under a given name. Events flow from the muxer
 * through the controller hook and the filter into the output router, and the monitor taps the
 * filter before or after filtering. The owner's execution group is given to every stage when
 * routes connect and removed once routes have finally disconnected, so Owner must be set before
 * connecting. Assignments made during editing are collected per media file and then written into
 * the files in one step.
 */
using System;
using System.Collections.Generic;
using Obvolio.Core;
using Topten.JsonKit;
using Obvolio.Ports;


namespace Obvolio.Racks
{
    public class MediaPlayerMidiPort : IMidiPort, IObjectWithMidiMonitor, IObjectWithDescription, IObjectWithContextMenuDescription
    {
        public MidiMuxer _midiMuxer;
        public MidiControllerHook _midiControllerHook;
        public MidiRouter _midiOutputRouter;
        public MidiMonitor _midiMonitor;

        MediaPlayer _owner;

        [Json("name")]
        string _name;

        Dictionary<MediaFile, List<MediaPlayerMidiPortAssignment>> _assignments;


        public MediaPlayerMidiPort()
        {
            _midiControllerHook = new MidiControllerHook();
            _midiOutputRouter = new MidiRouter();
            _midiMonitor = new MidiMonitor();
            _midiMuxer = new MidiMuxer(false);

            // The debug names copy Name as it is at construction; the Name setter does not update
            // them.
            _midiMuxer.DebugName = Name;

            _midiControllerHook.MidiSource = _midiMuxer;
            _midiControllerHook.DebugName = Name;

            // _midiFilter already exists here because field initializers run before the
            // constructor body.
            _midiFilter.MidiSource = _midiControllerHook;
            _midiFilter.DebugName = Name;

            _midiOutputRouter.MidiSource = _midiFilter;
            _midiOutputRouter.DebugName = Name;
        }


        public MediaPlayer Owner
        {
            get { return _owner; }

            set
            {
                _owner = value;
                DescriptionChanged?.Invoke();

                // Detached fires only when the owner is cleared. DescriptionChanged fires first on
                // every owner change.
                if (_owner == null)
                    Detached?.Invoke();

                OnOwnerChanged();
            }
        }

        protected void OnOwnerChanged()
        {
        }

        // Name
        public string Name 
        {
            get { return _name; }
            set
            {
                _name = value;
                DescriptionChanged?.Invoke();
            }
        }

        [Json("MediaPlayerPortName")]
        public string MediaPlayerPortName { get; set; }

        internal void OnRoutesConnecting()
        {
            // Reads Owner.ExecutionGroup for each stage, so calling this with no owner throws.
            _midiMonitor.Group = Owner.ExecutionGroup;
            _midiOutputRouter.Group = Owner.ExecutionGroup;
            _midiFilter.Group = Owner.ExecutionGroup;
            _midiControllerHook.Group = Owner.ExecutionGroup;
            _midiMuxer.Group = Owner.ExecutionGroup;
        }


        internal void OnRoutesWillDisconnect()
        {
        }

        internal void OnRoutesDidDisconnectFinal()
        {
            // The groups are cleared from upstream to downstream, the reverse of the connect
            // order.
            _midiMuxer.Group = null;
            _midiControllerHook.Group = null;
            _midiFilter.Group = null;
            _midiOutputRouter.Group = null;
            _midiMonitor.Group = null;
        }

        public string Description
        {
            // With an owner, this gives "owner description (port name)"; without one, it gives an
            // empty string.
            get { return Owner == null ? "" : string.Format("{0} ({1})", Owner.Description, Name); }
        }
        public event Action DescriptionChanged;
        public event Action Detached;

        // IMidiPort
        public bool IsSource
        {
            get
            {
                return true;
            }
        }

        bool _enabled = true;

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// Always reports false and cannot be set.
        /// </summary>
        public bool Default
        {
            get { return false; }
            set { throw new NotImplementedException(); }
        }

        /// <summary>
        /// All 16 bits are set by default.
        /// </summary>
        ushort _channelMask = 0xFFFF;

        public ushort ChannelMask
        {
            get { return _channelMask; }
            set { _channelMask = value; }
        }
        
        public List<string> GetAssignments(object config)
        {
            throw new NotImplementedException();
        }

        public void SetAssignments(object config, List<string> assignments)
        {
            throw new NotImplementedException();
        }

        public string Aliases
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }


        /// <summary>
        /// KeepInstance makes loading fill the existing filter rather than replace it, so the chain
        /// wired in the constructor still points at the live filter.
        /// </summary>
        [Json("midiFilter", KeepInstance=true)]
        MidiFilter _midiFilter = new MidiFilter();

        public MidiFilter MidiFilter
        {
            get { return _midiFilter; }
        }


        /// <summary>
        /// The map is created on first use. Several assignments can collect under one file, and
        /// adding the same assignment twice stores it twice.
        /// </summary>
        internal void RegisterAssignmentForEditing(MediaFile file, MediaPlayerMidiPortAssignment assignment)
        {
            if (_assignments == null)
            {
                _assignments = new Dictionary<MediaFile, List<MediaPlayerMidiPortAssignment>>();
            }

            if (_assignments.ContainsKey(file))
                _assignments[file].Add(assignment);
            else
                _assignments[file] = new List<MediaPlayerMidiPortAssignment>() { assignment };
        }

        /// <summary>
        /// Each pending assignment takes the port's current name, so a rename made while editing is
        /// carried through. Files that have no list take a copy of the pending list, and the rest get
        /// the items appended. The pending map is cleared afterwards, so a second call adds nothing
        /// again.
        /// </summary>
        internal void ApplyMidiAssignmentsAfterEditing()
        {
            if (_assignments == null)
                return;

            foreach (var kv in _assignments)
            {
                kv.Value.ForEach(x=>x.PortName=Name);

                var f = kv.Key;
                if (f.MidiPortAssignments == null)
                {
                    f.MidiPortAssignments = new List<MediaPlayerMidiPortAssignment>(kv.Value);
                }
                else
                {
                    f.MidiPortAssignments.AddRange(kv.Value);
                }
            }

            _assignments = null;
        }


        public IEnumerable<string> EnumProbePointNames()
        {
            yield return Translation.T("Pre MIDI Filter");
            yield return Translation.T("Post MIDI Filter");
        }

        /// <summary>
        /// 1 selects the post-filter probe, the second name in EnumProbePointNames.
        /// </summary>
        public int DefaultProbePoint
        {
            get { return 1; }
        }

        void IObjectWithMidiMonitor.StartMonitoring(int probePoint, Action<MidiEvent> callback)
        {
            // Probe 0 taps before the filter, and any other value taps after it. A new call
            // replaces the previous source and callback, so only one monitor runs at a time.
            _midiMonitor.MidiSource = probePoint == 0 ? _midiFilter.PreMonitorSource : _midiFilter.PostMonitorSource;
            _midiMonitor.Callback = callback;
        }

        void IObjectWithMidiMonitor.StopMonitoring(int probePoint)
        {
            // Monitoring stops whatever probe point is passed.
            _midiMonitor.MidiSource = null;
            _midiMonitor.Callback = null;
        }

        string IObjectWithContextMenuDescription.ContextMenuDescription
        {
            get { return Name; }
        }
    }
}
