/*
 * Provides the output targets for its Owner, which is either a Rack (rack mode) or another host
 * (song mode). It lists and resolves target names: environment outputs, rack output ports, and
 * "loopback:"-prefixed names that route back into environment or rack input ports. When routes
 * connect, it builds one audio and one MIDI proxy per enabled environment output port; these
 * proxies feed that port's own mixer or muxer and are what GetAudioTarget and GetMidiTarget
 * return. Output gain multiplied by host gain is pushed to those mixers or to the song output
 * gain. A state manager persists gain, notes and colour. Calls must run in order:
 * OnRoutesWillConnect creates the proxies, OnRoutesDidDisconnect stops them, and
 * OnRoutesDidDisconnectFinal disposes and clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Core;
using Topten.JsonKit;
 using Obvolio.Ports;

namespace Obvolio.Racks
{
    /// <summary>
    /// Many members switch behaviour on whether Owner is a Rack; when it is not, only environment
    /// ports are involved.
    /// </summary>
    public class ExternalOutputPorts : ExternalPorts, IObjectWithState, IStateManagerSite<ExternalOutputPorts.SavedState>, IBlockable, IObjectWithObjects
    {
        public ExternalOutputPorts()	: base("OutputPort") 
        {
            // Default is 0, meaning no behaviours. Implemented is 1|2|4 = 7, covering gain, notes
            // and colour.
            _stateManager = new StateManager<SavedState>(this, Behaviour.Default, Behaviour.Implemented);
        }

        protected override void OnSlotColorModified()
        {
            // A colour change is reported with the state manager's external behaviour for the
            // SlotColor bit, tagged with the SlotColor source.
            OnModified(_stateManager.GetExternalBehaviour(Behaviour.SlotColor), ModifySource.SlotColor);
        }

        public override RoutableObjectKind Kind
        {
            get { return RoutableObjectKind.OutputPortProvider; }
        }


        public IAudioPeaks AudioPeaks
        {
            get { return _audioPeaks; }
        }


        // Resolve a target name to a rack midi port
        RackMidiPort ResolveRackMidiPort(string name)
        {
            // Loopback names are handled by ResolveRackLoopMidiPort, so they never match an
            // ordinary rack output port here.
            if (name != null && name.StartsWith("loopback:"))
                return null;

            var rack = Owner as Rack;
            if (rack != null)
            {
                // An exact rack-qualified name match is tried first, then a case-insensitive alias
                // match. The first port found in MidiPorts order wins.
                var rmp = rack.MidiPorts.FirstOrDefault(x => !x.IsInput && x.RackQualifiedName == name);
                if (rmp == null)
                    rmp = rack.MidiPorts.FirstOrDefault(x => !x.IsInput && x.RackQualifiedAliasNames.Contains(name, StringComparer.InvariantCultureIgnoreCase));
                return rmp;
            }

            return null;
        }

        // Resolve a target name to a rack loopback port
        RackMidiPort ResolveRackLoopMidiPort(string name)
        {
            if (name == null || !name.StartsWith("loopback:"))
                return null;

            var rack = Owner as Rack;
            if (rack != null)
            {
                // Substring(9) drops the nine-character "loopback:" prefix, so "loopback:Keys" is
                // compared as "Keys" against rack input ports, not output ports.
                return rack.MidiPorts.FirstOrDefault(x => x.IsInput && x.RackQualifiedName == name.Substring(9));
            }

            return null;
        }

        // Resolve a target name to a rack audio port
        RackAudioPort ResolveRackAudioPort(string name)
        {
            if (name.StartsWith("loopback:"))
                return null;

            var rack = Owner as Rack;
            if (rack != null)
            {
                // Same two-step lookup as the MIDI version: the exact qualified name first, then a
                // case-insensitive alias.
                var rap = rack.AudioPorts.FirstOrDefault(x => !x.IsInput && x.RackQualifiedName == name);
                if (rap == null)
                    rap = rack.AudioPorts.FirstOrDefault(x => !x.IsInput && x.RackQualifiedAliasNames.Contains(name, StringComparer.InvariantCultureIgnoreCase));

                return rap;
            }

            return null;
        }

        // Resolve a target name to a rack loopback port
        RackAudioPort ResolveRackLoopAudioPort(string name)
        {
            if (!name.StartsWith("loopback:"))
                return null;

            var rack = Owner as Rack;
            if (rack != null)
            {
                // Strips "loopback:" and matches only rack input ports, mirroring the MIDI
                // loopback resolver.
                return rack.AudioPorts.FirstOrDefault(x => x.IsInput && x.RackQualifiedName == name.Substring(9));
            }

            return null;
        }

        /// <summary>
        /// Matches on the plain port Name, ignoring case, rather than the rack-qualified name. A
        /// rack output port takes precedence over an enabled environment output of the same name;
        /// if neither matches, the call defers to the base class.
        /// </summary>
        public override IEnumerable<string> AliasesForMidiTarget(string name)
        {
            // First, try to resolve to local rack port
            var rack = Owner as Rack;
            if (rack != null)
            {
                var rmp = rack.MidiPorts.FirstOrDefault(x => !x.IsInput && String.Compare(x.Name, name, true) == 0);
                if (rmp != null)
                    return rmp.AliasNames;
            }

            // Second, try to resolve to environment port
            var emp = Environment.MidiOutputPorts.FirstOrDefault(x => x.Enabled && String.Compare(x.Name, name, true) == 0);
            if (emp != null)
                return emp.AliasNames;

            // Else pass through        
            return base.AliasesForMidiSource(name);
        }

        /// <summary>
        /// Environment names are included when the owner shows environment ports or the list is
        /// unfiltered, and only if the owner may access them. In rack mode, rack ports are always
        /// appended. The Where filters are deferred, so Enabled is read when the caller enumerates.
        /// </summary>
        public override IEnumerable<string> GetMidiTargets(bool viewFiltered)
        {
            var names = Enumerable.Empty<string>();

            if (Owner.ShowEnvironmentPorts || !viewFiltered)
            {
                if (Environment != null && Owner.CanAccessEnvironmentPorts)
                {
                    names = Environment.MidiOutputPorts.Where(x => x.Enabled).Select(x => x.Name);

                    if (ObvolioApp.Instance.ShowLoopBackPorts)
                    {
                        // These loopback entries name environment input ports, so a route sent
                        // here re-enters the system as input.
                        names = names.Concat(Environment.MidiInputPorts.Where(x => x.Enabled).Select(x => "loopback:" + x.Name));
                    }
                }
            }

            var rack = Owner as Rack;
            if (rack == null)
                return names;

            // Rack outputs are listed by rack-qualified name, the same form ResolveRackMidiPort
            // matches exactly.
            names = names.Concat(rack.MidiPorts.Where(x => !x.IsInput).Select(x => x.RackQualifiedName));

            if (ObvolioApp.Instance.ShowLoopBackPorts)
            {
                names = names.Concat(rack.MidiPorts.Where(x => x.IsInput).Select(x => "loopback:" + x.RackQualifiedName));
            }

            return names;
        }

        public override MidiControllerHook GetMidiTargetControllerHook(string name)
        {
            // Environment outputs are searched before rack ports here, the reverse of
            // GetMidiTarget's order.
            var p = FindPort(Environment.MidiOutputPorts, name);
            if (p != null)
                return ((EnvironmentMidiOutputPort)p).MidiControllerHook;

            var rmp = ResolveRackMidiPort(name);
            if (rmp != null)
                return rmp.MidiControllerHook;

            return null;
        }

        /// <summary>
        /// Resolution order is rack output port, then rack loopback, then environment. For an
        /// environment output, the proxy's muxer is returned rather than the port's own. Proxies
        /// exist only between OnRoutesWillConnect and OnRoutesDidDisconnectFinal, so outside that
        /// window the result is null.
        /// </summary>
        public override MidiMuxer GetMidiTarget(string name)
        {
            var rmp = ResolveRackMidiPort(name);
            if (rmp != null)
                return rmp.MidiMuxer;

            var rlmp = ResolveRackLoopMidiPort(name);
            if (rlmp != null)
                return rlmp.LoopMuxer;

            if (Environment != null && Owner.CanAccessEnvironmentPorts)
            {
                if (name.StartsWith("loopback:"))
                {
                    // The cast assumes FindPort returns the port type of the list it was given.
                    var p = (EnvironmentMidiInputPort)FindPort(Environment.MidiInputPorts, name.Substring(9));
                    if (p != null)
                        return p.LoopMuxer;
                }
                else
                {
                    var p = (EnvironmentMidiOutputPort)FindPort(Environment.MidiOutputPorts, name);
                    // A port enabled after routes connected has no proxy, so the ContainsKey check
                    // yields null instead of an exception.
                    if (p != null && _midiOutProxies.ContainsKey(p))
                        return _midiOutProxies[p].MidiMuxer;
                }
            }

            return null;
        }

        public override IEnumerable<string> GetAudioTargets(bool viewFiltered)
        {
            var names = Enumerable.Empty<string>();

            if (Owner.ShowEnvironmentPorts || !viewFiltered)
            {
                if (Environment != null && Owner.CanAccessEnvironmentPorts)
                {
                    names = Environment.AudioOutputPorts.Where(x => x.Enabled).Select(x => x.Name);

                    if (ObvolioApp.Instance.ShowLoopBackPorts)
                    {
                        names = names.Concat(Environment.AudioInputPorts.Where(x => x.Enabled).Select(x => "loopback:" + x.Name));
                    }
                }
            }

            var rack = Owner as Rack;
            if (rack == null)
                return names;

            names = names.Concat(rack.AudioPorts.Where(x => !x.IsInput).Select(x => x.RackQualifiedName));

            if (ObvolioApp.Instance.ShowLoopBackPorts)
            {
                names = names.Concat(rack.AudioPorts.Where(x => x.IsInput).Select(x => "loopback:" + x.RackQualifiedName));
            }

            return names;
        }

        public override AudioMixer GetAudioTarget(string name)
        {
            // Follows the same order as GetMidiTarget, returning proxy mixers for environment
            // outputs and loopback mixers for input ports.
            var rap = ResolveRackAudioPort(name);
            if (rap != null)
                return rap.AudioMixer;

            var rlap = ResolveRackLoopAudioPort(name);
            if (rlap != null)
                return rlap.LoopbackMixer;

            if (Environment != null && Owner.CanAccessEnvironmentPorts)
            {
                if (name.StartsWith("loopback:"))
                {
                    var p = (EnvironmentAudioInputPort)FindPort(Environment.AudioInputPorts, name.Substring(9));
                    if (p != null)
                        return p.LoopbackMixer;
                }
                else
                {
                    var p = (EnvironmentAudioOutputPort)FindPort(Environment.AudioOutputPorts, name);
                    // As in the MIDI path, a port with no proxy yet is checked for before
                    // indexing.
                    if (p != null && _audioOutProxies.ContainsKey(p))
                        return _audioOutProxies[p].AudioMixer;
                }
            }

            return null;
        }

        /// <summary>
        /// Normalises a target name to its stored form. A rack port matched by alias returns its
        /// rack-qualified name, and a rack loopback returns the name unchanged. Environment ports
        /// return the Name of the port FindPort found. An unresolvable name gives null.
        /// </summary>
        public override string ResolveMidiTarget(string name)
        {
            var rmp = ResolveRackMidiPort(name);
            if (rmp != null)
                return rmp.RackQualifiedName;

            if (ResolveRackLoopMidiPort(name) != null)
                return name;

            if (Environment != null && Owner.CanAccessEnvironmentPorts)
            {
                if (name != null && name.StartsWith("loopback:"))
                {
                    var p = (EnvironmentMidiInputPort)FindPort(Environment.MidiInputPorts, name.Substring(9));
                    // The result is rebuilt from the found port's Name, so the returned text
                    // follows that port's Name rather than the caller's spelling.
                    if (p != null)
                        return "loopback:" + p.Name;
                }
                else
                {
                    var p = (EnvironmentMidiOutputPort)FindPort(Environment.MidiOutputPorts, name);
                    if (p != null)
                        return p.Name;
                }
            }

            return null;
        }

        public override string ResolveAudioTarget(string name)
        {
            // Audio counterpart of ResolveMidiTarget, with the same order and return forms.
            var rap = ResolveRackAudioPort(name);
            if (rap != null)
                return rap.RackQualifiedName;

            if (ResolveRackLoopAudioPort(name) != null)
                return name;

            if (Environment != null && Owner.CanAccessEnvironmentPorts)
            {
                if (name.StartsWith("loopback:"))
                {
                    var p = (EnvironmentAudioInputPort)FindPort(Environment.AudioInputPorts, name.Substring(9));
                    if (p != null)
                        return "loopback:" + p.Name;
                }
                else
                {
                    var p = (EnvironmentAudioOutputPort)FindPort(Environment.AudioOutputPorts, name);
                    if (p != null)
                        return p.Name;
                }
            }

            return null;
        }


        /// <summary>
        /// Builds a display label; for example, "loopback:Keys" becomes the translated "Loopback -
        /// Keys". Any other target, including null, uses the "Output Port" format.
        /// </summary>
        public override string FormatAudioTarget(string target)
        {
            if (target != null && target.StartsWith("loopback:"))
            {
                return String.Format(Translation.T("Loopback - {0}"), target.Substring(9));
            }
            else
            {
                return String.Format(Translation.T("Output Port - {0}"), target);
            }
        }

        public override string FormatMidiTarget(string target)
        {
            if (target != null && target.StartsWith("loopback:"))
            {
                return String.Format(Translation.T("Loopback - {0}"), target.Substring(9));
            }
            else
            {
                return String.Format(Translation.T("Output Port - {0}"), target);
            }
        }

        /// <summary>
        /// The setter applies gain only while routes are connected, since proxies exist only then.
        /// It then refreshes the display, marks the object modified with the OutputGain behaviour,
        /// and finally raises OutputGainChanged.
        /// </summary>
        public float OutputGain
        { 
            get { return _outputGain; }
            set 
            {
                _outputGain = value; 
                if (RoutesConnected)
                    ApplyGain();
                OnUpdateDisplay(); 
                OnModified (_stateManager.GetExternalBehaviour(Behaviour.OutputGain), ModifySource.OutputPortsGain);
                if (OutputGainChanged != null)
                    OutputGainChanged();
            }
        }

        /// <summary>
        /// Host gain is not persisted and raises no modified notification; it only scales the
        /// effective gain.
        /// </summary>
        public void SetHostGain(float gain)
        {
            _hostGain = gain;
            if (RoutesConnected)
                ApplyGain();
        }

        public event Action OutputGainChanged;

        void ApplyGain()
        {
            // The effective gain is the product of both gains; for example, 0.5 output gain times
            // 0.8 host gain gives 0.4.
            float finalGain = _outputGain * _hostGain;
            var rack = Owner as Rack;
            if (rack != null)
            {
                // Rack Mode, contribute to final rack output
                _audioOutProxies.Values.ForEach(x => x.AudioMixer.Gain = finalGain);
                rack.AudioPorts.Where(x => !x.IsInput).ForEach(x => x.AudioMixer.Gain = finalGain);
                // Returning here means the peak scale below is set only in song mode.
                return;
            }
            else
            {
                // Song Mode, override song level gain
                if (Environment != null)
                    Environment.SongOutputGain = finalGain;
            }

            _audioPeaks.Scale = finalGain;

        }

        // Called from parent host when the ports are about to be connected
        public override void OnRoutesWillConnect()
        {
            // Both checks run before any proxy is created, so a failure leaves the dictionaries
            // untouched.
            if (Owner == null)
                throw new InvalidOperationException("Attempt to connect routes with null owner");

            if (_audioPeaks == null)
                throw new InvalidOperationException("Attempt to connect routes with null audio peaks object");

            _audioPeaks.Reset();

            if (Owner.CanAccessEnvironmentPorts)
            {
                // Set up audio connections
                foreach (var eap in Environment.AudioOutputPorts.Where(x => x.Enabled))
                {
                    // One proxy is created per enabled environment output. The indexer replaces
                    // any existing entry for the same port instead of throwing.
                    var ap = new AudioOutProxy(Environment, eap);
                    _audioOutProxies[eap] = ap;
                    _audioPeaks.AddSource(ap.AudioPeaks);
                }
            }


            var rack = Owner as Rack;
            if (rack != null)
            {
                // Rack output ports also feed the coalesced peaks, so AudioPeaks reflects proxies
                // and rack outputs together.
                rack.AudioPorts.Where(x => !x.IsInput).ForEach(x =>
                    _audioPeaks.AddSource(x.AudioPeaks)
                    );
            }

            // Apply gain after adding inputs
            ApplyGain();

            if (Owner.CanAccessEnvironmentPorts)
            {
                // Set up midi connections
                foreach (var eop in Environment.MidiOutputPorts.Where(x => x.Enabled))
                {
                    // The proxy chains into the environment port's own muxer, and its debug name
                    // comes from the owner viewed as RackBase.
                    var mp = new MidiOutProxy(Environment, eop.Muxer, (Owner as RackBase).DebugName);
                    _midiOutProxies[eop] = mp;
                }
            }

            // The base call comes last, after every proxy exists, so targets resolved during the
            // connect already find them.
            base.OnRoutesWillConnect();
        }

        public override void OnRoutesDidDisconnect()
        {
            // Stopping detaches proxies from the execution group, and MIDI proxies are also
            // unhooked from their target muxers. The proxies stay in the dictionaries until
            // OnRoutesDidDisconnectFinal.
            base.OnRoutesDidDisconnect();

            _audioOutProxies.Values.ForEach(x => x.Stop());
            _audioPeaks.Reset();

            // Stop midi
            _midiOutProxies.Values.ForEach(x => x.Stop());

        }

        // Disposes all the audio and midi proxies
        public override void OnRoutesDidDisconnectFinal()
        {
            // After the dictionaries are cleared, GetAudioTarget and GetMidiTarget return null for
            // environment outputs, and Outputs no longer yields proxy objects.
            base.OnRoutesDidDisconnectFinal();

            // Disconnect audio
            _audioOutProxies.Values.ForEach(x => x.Dispose());
            _audioOutProxies.Clear();

            // Disconnect midi
            _midiOutProxies.Values.ForEach(x => x.Dispose());
            _midiOutProxies.Clear();
        }

        // ---------------------- State Management Interface Implementation ----------------------------------

        // Upgrade from pre 4.0
        [Json("states", Deprecated = true)]
        Dictionary<long, SavedState> UpdatedSavedStates { set { _stateManager.Upgrade(value); } }

        /// <summary>
        /// Deprecated JSON keys are write-only setters that hand the old values to the state
        /// manager's Upgrade.
        /// </summary>
        [Json("stateBehaviour", Deprecated = true)]
        int UpdatedStateBehaviour { set { _stateManager.Upgrade(value); } }

        string IStateManagerSite<SavedState>.ObjectKindName
        {
            get { return "ExternalOutputPort"; }
        }

        /// <summary>
        /// All three fields are saved whatever the behaviour set contains; filtering happens in
        /// LoadState and MergeStates.
        /// </summary>
        SavedState IStateManagerSite<SavedState>.SaveState(StateBehaviourSet behaviours)
        {
			var state = new SavedState();

			state.OutputGain = OutputGain;
			state.UserNotes = UserNotes;
			state.Color = Color;

            return state;
        }

        /// <summary>
        /// A missing state is created with Default (0), so no behaviour is marked as saved.
        /// </summary>
        SavedState IStateManagerSite<SavedState>.CreateMissingState()
        {
            return new SavedState()
            {
                SavedBehaviour = Behaviour.Default,
            };
        }

		/// <summary>
		/// Only the flagged fields are applied. Setting OutputGain goes through the property, so it
		/// reapplies gain, marks the object modified and raises OutputGainChanged.
		/// </summary>
		void IStateManagerSite<SavedState>.LoadState(SavedState state, StateBehaviourSet behaviours)
        {
            if (behaviours.Contains(Behaviour.OutputGain))
                OutputGain = state.OutputGain;
            if (behaviours.Contains(Behaviour.UserNotes))
                UserNotes = state.UserNotes;
            if (behaviours.Contains(Behaviour.SlotColor))
                Color = state.Color;
        }

		/// <summary>
		/// Copies the flagged fields from state into stateInternal; unflagged fields keep their
		/// existing values.
		/// </summary>
		void IStateManagerSite<SavedState>.MergeStates(SavedState stateInternal, SavedState state, StateBehaviourSet behaviours)
        {
            if (behaviours.Contains(Behaviour.OutputGain))
                stateInternal.OutputGain = state.OutputGain;
            if (behaviours.Contains(Behaviour.UserNotes))
                stateInternal.UserNotes = state.UserNotes;
            if (behaviours.Contains(Behaviour.SlotColor))
                stateInternal.Color = state.Color;
        }

        void IStateManagerSite<SavedState>.SetModified(bool notifyParentSong)
        {
            // Modification is forwarded to Owner, tagged as coming from the output-ports state
            // manager.
            Owner.SetModified(notifyParentSong, ModifySource.OutputPortsStateManager);
        }

        /// <summary>
        /// For example, a UniqueID of 42 gives "outputPorts.42".
        /// </summary>
        public string id
        {
            get { return String.Format("outputPorts.{0}", UniqueID); }
        }

		IEnumerable<StateBehaviour> IObjectWithState.GetSupportedBehaviours()
		{
			return new[] 
			{
                new StateBehaviour(Behaviour.OutputGain, Translation.T("Output Gain")),
				new StateBehaviour(Behaviour.UserNotes, Translation.T("Comments")),
				new StateBehaviour(Behaviour.SlotColor, Translation.T("Color")),
			};
		}

		IStateManager IObjectWithState.StateManager
		{
			get { return _stateManager; }
		}

		string IObjectWithState.ObjectKindDisplayName
		{
			get { return Translation.T("Output Ports"); }
		}

		RackBase IObjectWithState.RackBase
		{
			get { return Owner as RackBase; }
		}

        /// <summary>
        /// A lazy iterator over proxy mixers and gates plus, in rack mode, rack output port mixers
        /// and gates. It reads the dictionaries at the moment of enumeration, so it is empty of
        /// proxies outside connected periods.
        /// </summary>
        IEnumerable<IBlockable> Outputs
        {
            get
            {
                foreach (var i in _audioOutProxies.Values)
                    yield return i.AudioMixer;

                foreach (var i in _midiOutProxies.Values)
                    yield return i.MidiGate;

                var rack = Owner as Rack;
                if (rack != null)
                {
                    foreach (var i in rack.AudioPorts.Where(x => !x.IsInput))
                        yield return i.AudioMixer;

                    foreach (var i in rack.MidiPorts.Where(x => !x.IsInput))
                        yield return i.MidiGate;
                }
            }
        }

        /// <summary>
        /// Each of the three block operations is forwarded to every object yielded by Outputs.
        /// </summary>
        void IBlockable.BlockAndNotify(Action callback)
        {
            Outputs.BlockAndNotify(callback);
        }

        void IBlockable.BlockAndRelease()
        {
            Outputs.BlockAndRelease();
        }

        void IBlockable.CancelBlock()
        {
            Outputs.CancelBlock();
        }


        public MidiActivityLevel ReadMidiActivityLevel()
        {
            // With no Owner, the activity level is reported as None.
            return Owner?.ReadMidiOutActivityLevel() ?? MidiActivityLevel.None;
        }


        /// <summary>
        /// Wiring is: callers write into the proxy's own muxer, which feeds a gate, and the gate is
        /// added as an input of the environment port's muxer. The gate is what Outputs exposes for
        /// blocking.
        /// </summary>
        class MidiOutProxy
        {
            public MidiOutProxy(Environment env, MidiMuxer targetMuxer, string strName)
            {
                _targetMuxer = targetMuxer;

                _muxer = new MidiMuxer(true);
                _muxer.DebugName = strName + " Proxy";

                _gate = new MidiGate();
                _gate.DebugName = strName + " Proxy";
                _gate.MidiSource = _muxer;

                targetMuxer.Inputs.Add(_gate);

                // The execution group is assigned only after the chain is wired.
                _gate.Group = env.OutputExecutionGroup;
                _muxer.Group = env.OutputExecutionGroup;
            }

            /// <summary>
            /// Stop unhooks the gate and leaves the group, but keeps both objects so that Dispose
            /// can release them later.
            /// </summary>
            public void Stop()
            {
                _gate.Group = null;
                _muxer.Group = null;
                _gate.MidiSource = null;
                _targetMuxer.Inputs.Remove(_gate);
            }

            /// <summary>
            /// All fields are set to null, so MidiMuxer and MidiGate return null after disposal.
            /// </summary>
            public void Dispose()
            {
                _gate.MidiSource = null;
                _gate.Dispose();
                _gate = null;

                _muxer.Dispose();
                _muxer = null;

                _targetMuxer = null;
            }

            public MidiMuxer MidiMuxer
            {
                get { return _muxer; }
            }

            public MidiGate MidiGate
            {
                get { return _gate; }
            }

            MidiMuxer _targetMuxer;
            MidiMuxer _muxer;
            MidiGate _gate;
        }

        /// <summary>
        /// Builds a mixer with one channel per port channel, reads its peaks, then adds one entry
        /// per channel into the environment port's own mixer at unity soft gain. For example, a
        /// two-channel port gets two proxy mixer channels and two entries, with channel i feeding
        /// port channel i.
        /// </summary>
        class AudioOutProxy
        {
            public AudioOutProxy(Environment env, EnvironmentAudioOutputPort port)
            {
                // Create the mixer
                _mixer = new AudioMixer();
                _mixer.DebugName = port.Name + " Proxy";

                foreach (var c in port.Channels)
                {
                    var mixerChannel = new AudioMixerChannel();
                    mixerChannel.DebugName = c.Name;
                    _mixer.Channels.Add(mixerChannel);
                }

                // Create the peak reader
                _peaks = new AudioPeakReader();
                _peaks.DebugName = port.Name + " Proxy";
                _peaks.AudioSource = _mixer;

                // Create the pass through connections
                for (int i = 0; i < port.Channels.Count; i++)
                {
                    var entry = new AudioMixerEntry();
                    entry.Source = _peaks;
                    entry.Channel = i;
                    entry.SoftGainLevel = 1.0f;
                    _entries.Add(entry);

                    // Entries go into the environment port's mixer channels, which is how the
                    // proxy's audio reaches that port.
                    port.AudioMixer.Channels[i].Entries.Add(entry);
                }

                _mixer.Group = env.OutputExecutionGroup;
                _peaks.Group = env.OutputExecutionGroup;
            }

            /// <summary>
            /// Only the execution group is cleared; the entries stay attached to the port's mixer
            /// until Dispose.
            /// </summary>
            public void Stop()
            {
                _peaks.Group = null;
                _mixer.Group = null;
            }

            public void Dispose()
            {
                // Remove entries
                _entries.ForEach(x => x.Owner.Entries.Remove(x));

                // Entries are removed from their Owner's Entries before the mixer and peak reader
                // are disposed.
                _mixer.Dispose();
                _mixer = null;

                _peaks.Dispose();
                _peaks = null;
            }

            public AudioMixer AudioMixer
            {
                get { return _mixer; }
            }

            public AudioPeakReader AudioPeaks
            {
                get { return _peaks; }
            }

            AudioMixer _mixer;
            AudioPeakReader _peaks;
            List<AudioMixerEntry> _entries = new List<AudioMixerEntry>();
        }


        /// <summary>
        /// Field names are serialised under the JSON keys given in the attributes.
        /// </summary>
        class SavedState : StateBase
        {
            [Json("outputGain")]
            public float OutputGain;

			[Json("userNotes")]
			public string UserNotes;

			[Json("slotColor")]
			public BasicColor Color;
        }

        /// <summary>
        /// These are bit flags, so they can be combined; OutputGain | UserNotes | SlotColor is 1 |
        /// 2 | 4 = 7.
        /// </summary>
        class Behaviour
        {
            public const int OutputGain = 1;
            public const int UserNotes = 2;
            public const int SlotColor = 4;

            public const int Implemented = OutputGain | UserNotes | SlotColor;
            public const int Default = 0;
        }


        /// <summary>
        /// Returns true only in rack mode, when the rack's primary host exists and is implicitly
        /// soloed; in every other case it returns false.
        /// </summary>
        public override bool MuteInputRoutes
        {
            get
            {
                // Mute routes when rack is implicitly soloed
                var rack = Owner as Rack;
                if (rack != null && rack.PrimaryHost != null && rack.PrimaryHost.SoloState == SoloState.ImplicitlySoloed)
                {
                    return true;
                }

                return false;
            }
        }


        /// <summary>
        /// KeepInstance is set so that loading reuses the manager built in the constructor.
        /// </summary>
        [Json("stateManager", KeepInstance = true)]
        StateManager<SavedState> _stateManager;         // The state manager instance

        /// <summary>
        /// Defaults to unity gain and is also serialised directly, separately from the saved
        /// states.
        /// </summary>
        [Json("outputGain")]
        float _outputGain = 1.0f;
        /// <summary>
        /// Host gain is set only through SetHostGain and defaults to unity.
        /// </summary>
        float _hostGain = 1.0f;

        /// <summary>
        /// Keyed by environment port, these dictionaries are filled in OnRoutesWillConnect and
        /// emptied in OnRoutesDidDisconnectFinal.
        /// </summary>
        Dictionary<EnvironmentMidiOutputPort, MidiOutProxy> _midiOutProxies = new Dictionary<EnvironmentMidiOutputPort, MidiOutProxy>();
        Dictionary<EnvironmentAudioOutputPort, AudioOutProxy> _audioOutProxies = new Dictionary<EnvironmentAudioOutputPort, AudioOutProxy>();
        /// <summary>
        /// Aggregates the peak sources added in OnRoutesWillConnect and is exposed through
        /// AudioPeaks.
        /// </summary>
        CoalescedAudioPeakReader _audioPeaks = new CoalescedAudioPeakReader();

        /// <summary>
        /// Rack mode yields the rack's output ports. Otherwise it yields every environment output
        /// port, with no Enabled filter, unlike the target lists.
        /// </summary>
        IEnumerable<object> IObjectWithObjects.GetObjects()
        {
            if (Owner.IsRack)
            {
                foreach (var i in ((Rack)Owner).AudioPorts.Where(x => !x.IsInput))
                    yield return i;

                foreach (var i in ((Rack)Owner).MidiPorts.Where(x => !x.IsInput))
                    yield return i;
            }
            else
            {
                foreach (var i in Environment.AudioOutputPorts)
                    yield return i;

                foreach (var i in Environment.MidiOutputPorts)
                    yield return i;
            }
        }
    }
}
