/*
 * An audio route connects an audio source port on its owner to the mixer of a port on another
 * routable object. It keeps one Connection for each live link. Connect wraps the source in a peak
 * reader and adds mixer entries channel by channel, matched by channel count. Disconnecting takes
 * two calls: StartDisconnect sets the soft gains to zero, and a later FinishDisconnect with the
 * same arguments removes the entries and detaches the reader. A state manager saves, loads and
 * merges snapshots of the enabled flag, source, target, gain and notes, and the Behaviour bit
 * flags choose which of these fields apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Core;

namespace Obvolio.Racks
{
    // Route audio from a source port to a target port on another object
    public class AudioRoute : Route, IObjectWithState, IStateManagerSite<AudioRoute.SavedState>
    {
        /// <summary>
        /// KeepInstance makes JSON loading fill the manager built in the constructor, which already
        /// has this route as its site, instead of replacing it.
        /// </summary>
        [Topten.JsonKit.Json("stateManager", KeepInstance = true)]
        StateManager<SavedState> _stateManager;

        /// <summary>
        /// Holds live links only and is not serialized. Connect appends to it and FinishDisconnect
        /// removes from it; it can hold several entries with the same source, target object and
        /// port.
        /// </summary>
        List<Connection> _connections = new List<Connection>();

        /// <summary>
        /// Starts at unity. The value is copied into each connection's peak reader Scale and each
        /// mixer entry's GainLevel.
        /// </summary>
        [Topten.JsonKit.Json("gainLevel")]
        private float _gainLevel = 1;

        public AudioRoute()
        {
            // The default behaviours are Enabled, Target and GainLevel (0x0001 | 0x0004 | 0x0008 =
            // 0x000D), and all five flags are implemented (0x001F).
            _stateManager = new StateManager<SavedState>(this,
                Behaviour.Default,
                Behaviour.Implemented);
        }

        // When an object's name changes, update any references to it
        public override bool ObjectRenamed(RoutableObjectKind kind, string oldName, string newName)
        {
            // Handle this object
            bool changed = base.ObjectRenamed(kind, oldName, newName);

            // Handle saved objects
            foreach (var ss in _stateManager.SavedStates)
            {
                // Both kind and name must match, so a renamed object of another kind that shares
                // the old name leaves saved states alone.
                if (ss.TargetKind == kind && ss.TargetName == oldName)
                {
                    ss.TargetName = newName;
                    changed = true;
                }
            }
            
            // True if the live route or at least one saved state referred to the old name.
            return changed;
        }

        /// <summary>
        /// Returns the peak reader of the most recently added connection, or null when nothing is
        /// connected.
        /// </summary>
        public IAudioPeaks AudioPeaks2
        {
            get
            {
                if (_connections.Count == 0)
                    return null;
                return _connections[_connections.Count - 1].peakReader;
            }
        }

        /// <summary>
        /// If either the owner's source or the target's mixer can't be found, this returns without
        /// recording a connection, firing a change or calling base.Connect.
        /// </summary>
        public override void Connect(string sourcePort, RoutableObject o, string port)
        {
            // Get the audio source
            var sources = Owner.GetAudioSource(sourcePort);
            if (sources == null)
                return;

            var mixer = o.GetAudioTarget(port);
            if (mixer == null)
                return;

            // sourcePort, targetObject and targetPort form the key that StartDisconnect and
            // FinishDisconnect match on.
            Connection conn = new Connection()
            {
	            owner = this,
                sourcePort = sourcePort,
                targetObject = o,
                targetPort = port,
                targetMixer = mixer,
                peakReader = new AudioPeakReader()
            };
            _connections.Add(conn);


            // Configure the reader
            conn.peakReader.AudioSource = sources;
            // The reader takes the current route gain, so a connection made after a gain change
            // still gets that gain.
            conn.peakReader.Scale = _gainLevel;

            // Create and add an audio mixer entry
            Func<int, float, AudioMixerEntry> create = (sourceChannel, mixLevel) =>
            {
                // Each entry reads one source channel at a mix level. A stereo source into a mono
                // mixer gives two entries on channel 0 at 0.5 each. A mono source into a stereo
                // mixer gives one entry per mixer channel at 1. A 2-channel source into a
                // 4-channel mixer pairs channels 0 and 1 only, so channels 2 and 3 get nothing
                // from this source.
                var mixerEntry = new AudioMixerEntry(conn.peakReader, sourceChannel, mixLevel);
                mixerEntry.GainLevel = _gainLevel;
                // Entries go into the mixer silent and are raised together after all of them
                // exist.
                mixerEntry.SoftGainLevel = 0;
                // Recording the entries lets GainLevel, StartDisconnect and FinishDisconnect reach
                // them later.
                conn.mixerEntries.Add(mixerEntry);
                return mixerEntry;
            };

            // Figure out how we'll mix the connection using channel counts
            if (sources.ChannelCount == 1)
            {
                // Mono source to anything
                for (int i = 0; i < mixer.Channels.Count; i++)
                    mixer.Channels[i].Entries.Add(create(0, 1));
            }
            else if (mixer.Channels.Count == 1 && sources.ChannelCount > 1)
            {
                // Down mix stereo to mono
                for (int i = 0; i < sources.ChannelCount; i++)
                    mixer.Channels[0].Entries.Add(create(i, 1.0f / sources.ChannelCount));
            }
            else
            {
                // Any other combination, take matching pairs channels
                for (int i = 0; i < Math.Min(sources.ChannelCount, mixer.Channels.Count); i++)
                    mixer.Channels[i].Entries.Add(create(i, 1));
            }

            // Sets every new entry's soft gain to 1 at once, the reverse of what StartDisconnect
            // does.
            foreach (var x in conn.mixerEntries)
                x.SoftGainLevel = 1.0f;

            // Bind to the debug order graph
            conn.peakReader.Group = (sources as ExecutionNode).Group;
            // Every audio route reader shares this fixed debug name.
            conn.peakReader.DebugName = "Audio Route";

            // Notify changed
	        FireChanged();

            // Base bookkeeping runs only after the connection exists and the change has fired.
            base.Connect(sourcePort, o, port);
        }


	    /// <summary>
	    /// Only silences matching connections: each one stays in _connections and keeps its mixer
	    /// entries until FinishDisconnect is called with the same three arguments.
	    /// </summary>
	    public override void StartDisconnect(string sourcePort, RoutableObject o, string port)
        {
            // Find the matching connections
            for (int i = _connections.Count-1; i >= 0; i--)
            {
                var conn = _connections[i];
	            // Target objects are compared by reference and ports by string equality; every
	            // match is affected, not just the first.
	            if (conn.sourcePort == sourcePort && conn.targetObject == o && conn.targetPort == port)
	            {
		            // Ramp down the soft gains
		            foreach (var m in conn.mixerEntries)
		                m.SoftGainLevel = 0;
                }
            }

            base.StartDisconnect(sourcePort, o, port);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt doesn't shift connections that haven't been visited
        /// yet.
        /// </summary>
        public override void FinishDisconnect(string sourcePort, RoutableObject o, string port)
        {
            // Find the matching connections
            for (int i = _connections.Count-1; i >= 0; i--)
            {
                var conn = _connections[i];
	            // Each matching connection is torn down on its own, and FireChanged runs once per
	            // removed connection.
	            if (conn.sourcePort == sourcePort && conn.targetObject == o && conn.targetPort == port)
	            {
		            // Remove the mixer entries
		            foreach (var m in conn.mixerEntries)
		                m.Owner.Entries.Remove(m);

		            // Disconnect the reader
		            _connections[i].peakReader.Group = null;
		            // Clearing the group and source detaches the reader from the execution graph
		            // and from the owner's source.
		            _connections[i].peakReader.AudioSource = null;

		            // Remove entry
		            _connections.RemoveAt(i);

		            // Notify changed
		            FireChanged();
	            }
            }

            base.FinishDisconnect(sourcePort, o, port);
        }

        // Public properties
        public float GainLevel
        {
	        get => _gainLevel;
            // Writes the new gain to every live reader and mixer entry. The soft gains are left as
            // they are, so a connection being disconnected stays silent.
            set
            {
                _gainLevel = value;
                foreach (var conn in _connections)
                {
                    conn.peakReader.Scale = _gainLevel;
                    foreach (var me in conn.mixerEntries)
                        me.GainLevel = _gainLevel;
                }
                OnChanged();
                // Reports on binding point 100 (ID.Gain) so that bound controls see the change.
                _valueChangeSource.Fire((int) ID.Gain);
            }
        }

        /// <summary>
        /// Write-only JSON hooks: older data stored states and behaviour under these keys, and the
        /// state manager converts them through Upgrade.
        /// </summary>
        [Topten.JsonKit.Json("states", Deprecated = true)]
        Dictionary<long, SavedState> UpdatedSavedStates
        {
            set { _stateManager.Upgrade(value); }
        }

        [Topten.JsonKit.Json("stateBehaviour", Deprecated = true)]
        int UpdatedStateBehaviour
        {
            set { _stateManager.Upgrade(value); }
        }



        string IStateManagerSite<SavedState>.ObjectKindName => "AudioRoute";

        /// <summary>
        /// Captures all five fields whatever behaviours are passed in; LoadState and MergeStates
        /// later decide which of them apply.
        /// </summary>
        SavedState IStateManagerSite<SavedState>.SaveState(StateBehaviourSet behaviours)
        {
            return new SavedState()
            {
	            SourcePort = SourcePort,
	            TargetKind = TargetKind,
	            TargetName = TargetName,
	            TargetPort = TargetPort,
	            Enabled = Enabled,
	            GainLevel = GainLevel,
	            UserNotes = UserNotes,
            };
        }

        /// <summary>
        /// The returned state records only the Enabled behaviour and leaves the route disabled.
        /// </summary>
        SavedState IStateManagerSite<SavedState>.CreateMissingState()
        {
            return new SavedState()
            {
                SavedBehaviour = Behaviour.Enabled,
                Enabled = false,
            };
        }

        /// <summary>
        /// Only fields whose behaviour bit is present are applied. Gain goes through the GainLevel
        /// property, so it reaches live connections and fires the gain change.
        /// </summary>
        void IStateManagerSite<SavedState>.LoadState(SavedState state, StateBehaviourSet behaviours)
        {
            if (behaviours.Contains(Behaviour.Enabled))
                Enabled = state.Enabled;
            if (behaviours.Contains(Behaviour.Source))
                SourcePort = state.SourcePort;
            if (behaviours.Contains(Behaviour.Target))
            {
                TargetKind = state.TargetKind;
                TargetName = state.TargetName;
                TargetPort = state.TargetPort;
            }
            if (behaviours.Contains(Behaviour.GainLevel))
                GainLevel = state.GainLevel;
            if (behaviours.Contains(Behaviour.UserNotes))
                UserNotes = state.UserNotes;
        }

        /// <summary>
        /// Copies the selected fields from the external state into the internal one. Target kind,
        /// name and port always travel together.
        /// </summary>
        void IStateManagerSite<SavedState>.MergeStates(SavedState stateInternal, SavedState stateExternal, StateBehaviourSet behaviours)
        {
            if (behaviours.Contains(Behaviour.Enabled))
                stateInternal.Enabled = stateExternal.Enabled;
            if (behaviours.Contains(Behaviour.Source))
                stateInternal.SourcePort = stateExternal.SourcePort;
            if (behaviours.Contains(Behaviour.Target))
            {
                stateInternal.TargetKind = stateExternal.TargetKind;
                stateInternal.TargetName = stateExternal.TargetName;
                stateInternal.TargetPort = stateExternal.TargetPort;
            }
            if (behaviours.Contains(Behaviour.GainLevel))
                stateInternal.GainLevel = stateExternal.GainLevel;
            if (behaviours.Contains(Behaviour.UserNotes))
                stateInternal.UserNotes = stateExternal.UserNotes;
        }

        void IStateManagerSite<SavedState>.SetModified(bool notifyParentSong)
        {
            // Marks the owner's owner as modified and tags the source as the audio route state
            // manager.
            Owner.Owner.SetModified(notifyParentSong, ModifySource.AudioRouteStateManager);
        }

        /// <summary>
        /// Bookkeeping for one live link: the key used to find it, its mixer, its reader and the
        /// entries it added.
        /// </summary>
        private class Connection
        {
	        public AudioRoute owner;
	        public string sourcePort;
            public RoutableObject targetObject;
            public string targetPort;
            public AudioMixer targetMixer;
            public AudioPeakReader peakReader;
            public List<AudioMixerEntry> mixerEntries = new List<AudioMixerEntry>();
        }

        /// <summary>
        /// Built from the owner's id, so an owner id "r.p" and UniqueID 3 give "r.p.AudioRoute.3".
        /// </summary>
        public string id => $"{((IObjectWithState)Owner).id}.AudioRoute.{UniqueID}";

        /// <summary>
        /// Lists the five behaviours in flag order with translated labels; these match the flags
        /// LoadState and MergeStates check.
        /// </summary>
        IEnumerable<StateBehaviour> IObjectWithState.GetSupportedBehaviours()
        {
            return new StateBehaviour[]
            {
                new StateBehaviour(Behaviour.Enabled,   Translation.T("Enabled")),
                new StateBehaviour(Behaviour.Source,    Translation.T("Source Port")),
                new StateBehaviour(Behaviour.Target,    Translation.T("Target Port")),
                new StateBehaviour(Behaviour.GainLevel, Translation.T("Gain Level")),
                new StateBehaviour(Behaviour.UserNotes, Translation.T("Comments")),
            };
        }

        IStateManager IObjectWithState.StateManager => _stateManager;

        string IObjectWithState.ObjectKindDisplayName => Translation.T("Audio Route");

        RackBase IObjectWithState.RackBase => Owner.Owner as RackBase;


        /// <summary>
        /// One saved snapshot of the route; each field is serialized under the lower camel case key
        /// shown.
        /// </summary>
        public class SavedState : StateBase
        {
            [Topten.JsonKit.Json("sourcePort")]
            public string SourcePort;
            [Topten.JsonKit.Json("targetKind")]
            public RoutableObjectKind TargetKind;
            [Topten.JsonKit.Json("targetName")]
            public string TargetName;
            [Topten.JsonKit.Json("targetPort")]
            public string TargetPort;
            [Topten.JsonKit.Json("enabled")]
            public bool Enabled;
            [Topten.JsonKit.Json("gainLevel")]
            public float GainLevel;
            [Topten.JsonKit.Json("userNotes")]
            public string UserNotes;
        }

        /// <summary>
        /// Single-bit flags, combined with | and tested with &amp; or Contains.
        /// </summary>
        public class Behaviour
        {
            public const int Enabled    = 0x0001;
            public const int Source     = 0x0002;
            public const int Target     = 0x0004;
            public const int GainLevel  = 0x0008;
            public const int UserNotes  = 0x0010;
            public const int Implemented = Enabled | Source | Target | GainLevel | UserNotes;
            public const int Default = Enabled | Target | GainLevel;
        }

        public enum ID
        {
            /// <summary>
            /// Binding point id for gain, shared by GetBindingPoints, the bindable get and set
            /// methods, and the value change fired by GainLevel.
            /// </summary>
            Gain = 100,
        }

        /// <summary>
        /// Base binding points come first and gain is appended last, whatever the sources and
        /// targets flags say.
        /// </summary>
        public override IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
        {
            foreach (var x in base.GetBindingPoints(sources, targets))
                yield return x;

            yield return new BindingPoint((int) ID.Gain, "gain", Translation.T("Gain"), BindingPointKind.Gain);
        }

        /// <summary>
        /// Gain bindings go through the GainLevel property. For gain, timeStamp and param are not
        /// used; any other point goes to the base.
        /// </summary>
        public override void SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
        {
            if (bindingPoint == (int) ID.Gain)
            {
                GainLevel = value;
                return;
            }

            base.SetBindableValue(bindingPoint, value, timeStamp, param);
        }

        /// <summary>
        /// Gain reads back the current route gain; any other point goes to the base.
        /// </summary>
        public override float GetBindableValue(long bindingPoint)
        {
            if (bindingPoint == (int) ID.Gain)
            {
                return GainLevel;
            }
            return base.GetBindableValue(bindingPoint);
        }

        /// <summary>
        /// True only when the edition has AudioExpanded, the Target behaviour is on, and some saved
        /// state that recorded Target names a different kind, object or port than the live route.
        /// For example, two states aiming at different ports make this true.
        /// </summary>
        public override bool IsMultiTargeted
        {
            get
            {
                if (!Edition.Has(Feature.AudioExpanded))
                    return false;
                if (!_stateManager.GetBehaviour(Behaviour.Target))
                    return false;
                foreach (var state in _stateManager.SavedStates)
                {
                    if ((state.SavedBehaviour & Behaviour.Target) != 0)
                    {
                        if (state.TargetKind != _targetKind || state.TargetName != _targetName || state.TargetPort != _targetPort)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }
    }
}
