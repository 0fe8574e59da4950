/*
 * Keeps a song's metronome settings (time signature, tempo, master transport and click sounds) and
 * pushes each change into a private MetronomeSequencer and the application's shared
 * MetronomeSounds object. Every property setter follows the same pattern: compare with the current
 * effective value, store it, update the sequencer or sounds, raise the matching Action and mark
 * the owning Song modified. Tempo can be redirected through an ITempoOverride, and sound settings
 * come either from per-song fields or from shared values on the application environment. A
 * StateManager captures these values into SavedState snapshots and restores them by behaviour
 * bits. ConnectEnvironment must run once the song has an environment, so that the sequencer joins
 * the input execution group.
 */
using Obvolio.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    public class Metronome : IObjectWithState, IStateManagerSite<Metronome.SavedState>, IObjectWithTransport
    {
        private Song _owner;
        /// <summary>
        /// When non-null, Tempo reads and writes go to this object and the stored _tempo is left as
        /// it was.
        /// </summary>
        private ITempoOverride _tempoOverride;

        /// <summary>
        /// Raised after the sequencer has received the new signature and before the song is marked
        /// modified; MidiClock subscribes to mirror the signature.
        /// </summary>
        public Action TimeSignatureChanged;
        public Action TempoChanged;
        public Action SoundsChanged;

        /// <summary>
        /// Holds the saved per-state snapshots; the instance created in the constructor is kept and
        /// filled during JSON load rather than replaced.
        /// </summary>
        [JsonAttribute("stateManager", KeepInstance = true)]
        StateManager<SavedState> _stateManager;

        public Metronome(Song owner)
        {
            _owner = owner;
            // The two behaviour masks are Default (TimeSignature | Tempo = 3) and Implemented (all
            // four bits = 15).
            _stateManager = new StateManager<Metronome.SavedState>(this, 
                        Behaviour.Default,
                        Behaviour.Implemented);
        }

        /// <summary>
        /// Null when there is no owning song; ConnectEnvironment reads its execution group from
        /// here.
        /// </summary>
        public Environment Environment
        {
            get
            {
                if (_owner == null)
                    return null;
                return _owner.Environment;
            }
        }


		#region Song State

        /// <summary>
        /// One snapshot per song state; the sound fields hold the effective values at save time,
        /// per-song or shared.
        /// </summary>
        public class SavedState : StateBase
        {
            [JsonAttribute("masterTransportId")]
            public string MasterTransportId;

            [JsonAttribute("timeSignature")]
            public TimeSignature TimeSignature;

            [JsonAttribute("tempo")]
            public double Tempo;

            [JsonAttribute("soundsEnabled")]
            public bool SoundsEnabled;

            [JsonAttribute("measureSoundsEnabled")]
            public bool MeasureSoundsEnabled;

            [JsonAttribute("soundsGain")]
            public float SoundsGain;

            [JsonAttribute("soundsMeasureBeatBalance")]
            public float SoundsMeasureBeatBalance;
        }

        /// <summary>
        /// Bit flags used to choose which groups of fields a state applies: 1, 2, 4 and 8, so
        /// Implemented is 15 and Default is 3.
        /// </summary>
        public class Behaviour
        {
            public const int TimeSignature = 1;
            public const int Tempo = 2;
            public const int MasterTransport = 4;
            public const int Sounds = 8;

            public const int Implemented = TimeSignature | Tempo | MasterTransport | Sounds;
            public const int Default = TimeSignature | Tempo;
        }

		/// <summary>
		/// Starts at 4/4 until a file or state sets it.
		/// </summary>
		private TimeSignature _timeSignature=new TimeSignature(4, 4);
        [JsonAttribute("timeSignature")]
        public TimeSignature TimeSignature
        {
            get { return _timeSignature; }
            set
            {
                // Compares numerator and denominator, so assigning an equal signature does
                // nothing: no sequencer call, no event and no modified flag.
                if (_timeSignature.Numerator != value.Numerator || _timeSignature.Denominator != value.Denominator)
                {
                    _timeSignature = value;
                    _metronomeSequencer.SetTimeSignature(_timeSignature.Numerator, _timeSignature.Denominator);
                    if (TimeSignatureChanged != null)
                        TimeSignatureChanged();
                    _owner.SetModified(false, ModifySource.Metronome);
                }
            }
        }

		private double _tempo=120;
        /// <summary>
        /// The stored own tempo, used for JSON and for saved states; clamping happens only in the
        /// Tempo setter, so values arriving here from a file or LoadState are stored as given.
        /// </summary>
        [JsonAttribute("tempo")]
        private double defaultTempo
        {
            get { return _tempo; }
            set
            {
                if (_tempo != value)
                {
                    _tempo = value;
                    // While an override is active the sequencer follows the override, so a new
                    // stored tempo is only remembered, not applied.
                    if(_tempoOverride==null)
                        ApplyTempo();
                    _owner.SetModified(false, ModifySource.Metronome);
                }
            }
        }

        public ITempoOverride TempoOverride
        {
            get { return _tempoOverride; }
            // Assigning an override, or clearing it to null, re-applies at once so the sequencer
            // switches to the new source.
            set
            {
                _tempoOverride = value;
                ApplyTempo();
            }
        }

        public double Tempo
        {
            get
            {
                if (_tempoOverride != null)
                    return _tempoOverride.Tempo;
                else
                    return _tempo;
            }
            set
            {
                // Clamps to 5..300 BPM before storing; for example 400 becomes 300 and 2 becomes
                // 5.
                if (value < 5)
                    value = 5;
                if (value > 300)
                    value = 300;

                if (_tempoOverride == null)
                    defaultTempo = value;
                else
                    _tempoOverride.Tempo = value;
                // ApplyTempo compares with the sequencer first, so when defaultTempo has already
                // applied the value this second call raises no second event.
                ApplyTempo();
            }
        }

        /// <summary>
        /// Pushes the effective tempo (override or own) into the sequencer and raises TempoChanged
        /// only when the sequencer's value actually differs.
        /// </summary>
        void ApplyTempo()
        {
            if (Tempo != _metronomeSequencer.Tempo)
            {
                _metronomeSequencer.Tempo = Tempo;
                if (TempoChanged != null)
                    TempoChanged();
            }
        }


        /// <summary>
        /// The metronome sounds and sound settings; either from 
        /// the global settings shared across songs, or just for this song.
        /// </summary>
        public bool PerSongSounds
        {
            // The flag lives on the application environment, not on this object; switching it
            // re-pushes the sound settings so the new source takes effect immediately.
            get
            {
                return ObvolioApp.Instance.Environment.MetronomePerSongSounds;
            }
            set
            {
                if (PerSongSounds != value)
                {
                    ObvolioApp.Instance.Environment.MetronomePerSongSounds = value;
                    ApplySoundSettings();
                    if (SoundsChanged != null)
                        SoundsChanged();
                }
            }
        }

		/// <summary>
		/// Per-song gain, serialized with the song and used only while PerSongSounds is true.
		/// </summary>
		[JsonAttribute("soundsGain")]
        private float _soundsGain = 1.0f;
        public float SoundsGain
        {
            get
            {
                if (PerSongSounds)
                    return _soundsGain;
                else
                    return ObvolioApp.Instance.Environment.SharedMetronomeSoundsGain;
            }
            set
            {
                // Compares against the effective value, so in shared mode setting the shared value
                // again is a no-op.
                if (SoundsGain != value)
                {
                    // Only per-song edits mark the song modified; shared edits are written to the
                    // environment instead.
                    if (PerSongSounds)
                    {
                        _soundsGain = value;
                        _owner.SetModified(false, ModifySource.Metronome);
                    }
                    else
                        ObvolioApp.Instance.Environment.SharedMetronomeSoundsGain = value;

                    ApplySoundSettings();

                    if (SoundsChanged != null)
                        SoundsChanged();
                }
            }
        }

		[JsonAttribute("soundsMeasureBeatBalance")]
        private float _soundsMeasureBeatBalance = 0;
        /// <summary>
        /// Same pattern as SoundsGain: the per-song field or the shared environment value,
        /// depending on PerSongSounds.
        /// </summary>
        public float SoundsMeasureBeatBalance
        {
            get
            {
                if (PerSongSounds)
                    return _soundsMeasureBeatBalance;
                else
                    return ObvolioApp.Instance.Environment.SharedMetronomeSoundsMeasureBeatBalance;
            }
            set
            {
                if (SoundsMeasureBeatBalance != value)
                {
                    if (PerSongSounds)
                    {
                        _soundsMeasureBeatBalance = value;
                        _owner.SetModified(false, ModifySource.Metronome);
                    }
                    else
                        ObvolioApp.Instance.Environment.SharedMetronomeSoundsMeasureBeatBalance = value;

                    ApplySoundSettings();

                    if (SoundsChanged != null)
                        SoundsChanged();
                }
            }
        }

		[JsonAttribute("soundsEnabled")]
        private bool _soundsEnabled = false;
        /// <summary>
        /// Whether clicks sound at all; it defaults to off for the per-song value.
        /// </summary>
        public bool SoundsEnabled
        {
            get
            {
                if (PerSongSounds)
                    return _soundsEnabled;
                else
                    return ObvolioApp.Instance.Environment.SharedMetronomeSoundsEnabled;
            }
            set
            {
                if (SoundsEnabled!= value)
                {
                    if (PerSongSounds)
                    {
                        _soundsEnabled = value;
                        _owner.SetModified(false, ModifySource.Metronome);
                    }
                    else
                        ObvolioApp.Instance.Environment.SharedMetronomeSoundsEnabled = value;

                    ApplySoundSettings();

                    if (SoundsChanged != null)
                        SoundsChanged();
                }
            }
        }

		[JsonAttribute("measureSoundsEnabled")]
        private bool _measureSoundsEnabled = true;
        /// <summary>
        /// Controls the separate measure (downbeat) sound; it defaults to on for the per-song
        /// value.
        /// </summary>
        public bool MeasureSoundsEnabled
        {
            get
            {
                if (PerSongSounds)
                    return _measureSoundsEnabled;
                else
                    return ObvolioApp.Instance.Environment.SharedEnableMetronomeMeasureSounds;
            }
            set
            {
                if (MeasureSoundsEnabled != value)
                {
                    if (PerSongSounds)
                    {
                        _measureSoundsEnabled = value;
                        _owner.SetModified(false, ModifySource.Metronome);
                    }
                    else
                        ObvolioApp.Instance.Environment.SharedEnableMetronomeMeasureSounds = value;

                    ApplySoundSettings();

                    if (SoundsChanged != null)
                        SoundsChanged();
                }
            }
        }

        /// <summary>
        /// Copies whichever set is active, the per-song fields or the environment's shared values,
        /// into the single MetronomeSounds object on the application environment; called after
        /// every sound change and on connect.
        /// </summary>
        void ApplySoundSettings()
        {
            var sounds = ObvolioApp.Instance.Environment.MetronomeSounds;
            if(PerSongSounds)
            { 
                sounds.EnableMeasureSound=_measureSoundsEnabled;
                sounds.Enabled=_soundsEnabled;
                sounds.Gain = _soundsGain;
                sounds.MeasureBeatBalance=_soundsMeasureBeatBalance;
            }
            else
            {
                var env = ObvolioApp.Instance.Environment;
                sounds.EnableMeasureSound = env.SharedEnableMetronomeMeasureSounds;
                sounds.Enabled = env.SharedMetronomeSoundsEnabled;
                sounds.Gain = env.SharedMetronomeSoundsGain;
                sounds.MeasureBeatBalance = env.SharedMetronomeSoundsMeasureBeatBalance;
            }
        }

		#endregion

		#region 2.3 Upgrading

		/// <summary>
		/// Write-only properties that accept the older "states" and "stateBehaviour" JSON keys and
		/// hand them to the state manager's Upgrade.
		/// </summary>
		[JsonAttribute("states", Deprecated = true)]
        Dictionary<long, SavedState> UpdatedSavedStates
        {
            set { _stateManager.Upgrade(value); }
        }

        [JsonAttribute("stateBehaviour", Deprecated = true)]
        int UpdatedStateBehaviour
        {
            set { _stateManager.Upgrade(value); }
        }

		#endregion

		#region IStateManagerSite<Metronome.SavedState> Members

        string IStateManagerSite<SavedState>.ObjectKindName
        {
            get { return "Metronome"; }
        }

        SavedState IStateManagerSite<SavedState>.SaveState(StateBehaviourSet behaviours)
        {
            // Captures every field whatever the behaviours argument; Tempo comes from
            // defaultTempo, so an active override's tempo is not stored.
            return new SavedState()
            {
                MasterTransportId = this.MasterTransportId,
                TimeSignature = this.TimeSignature,
                Tempo = this.defaultTempo,
                SoundsEnabled = this.SoundsEnabled,
                SoundsGain = this.SoundsGain,
                SoundsMeasureBeatBalance = this.SoundsMeasureBeatBalance,
                MeasureSoundsEnabled = this.MeasureSoundsEnabled,
            };
        }

        SavedState IStateManagerSite<SavedState>.CreateMissingState()
        {
            var ret = new Metronome.SavedState();
            // Marks the placeholder state as carrying no behaviour bits.
            ret.SavedBehaviour = 0;
            return ret;
        }

        /// <summary>
        /// Applies only the groups whose bits are in behaviours, going through the property setters
        /// so events fire and the song is marked modified.
        /// </summary>
        void IStateManagerSite<SavedState>.LoadState(SavedState state, StateBehaviourSet behaviours)
        {
            if (behaviours.Contains(Behaviour.MasterTransport))
                this.MasterTransportId = state.MasterTransportId;
            if (behaviours.Contains(Behaviour.TimeSignature))
                this.TimeSignature = state.TimeSignature;
            if (behaviours.Contains(Behaviour.Tempo))
                this.defaultTempo = state.Tempo;
            // Sounds are restored only in per-song mode, so loading a state never overwrites the
            // shared settings.
            if(PerSongSounds && behaviours.Contains(Behaviour.Sounds))
            {
                this.SoundsGain = state.SoundsGain;
                this.SoundsMeasureBeatBalance = state.SoundsMeasureBeatBalance;
                this.SoundsEnabled = state.SoundsEnabled;
                this.MeasureSoundsEnabled = state.MeasureSoundsEnabled;
            }
        }

        /// <summary>
        /// Copies each selected group from the external state into the internal one; unlike
        /// LoadState, sounds are merged whatever PerSongSounds says.
        /// </summary>
        void IStateManagerSite<SavedState>.MergeStates(SavedState stateInternal, SavedState stateExternal, StateBehaviourSet behaviours)
        {
            if (behaviours.Contains(Behaviour.MasterTransport))
                stateInternal.MasterTransportId = stateExternal.MasterTransportId;
            if (behaviours.Contains(Behaviour.TimeSignature))
                stateInternal.TimeSignature = stateExternal.TimeSignature;
            if (behaviours.Contains(Behaviour.Tempo))
                stateInternal.Tempo = stateExternal.Tempo;
            if(behaviours.Contains(Behaviour.Sounds))
            {
                stateInternal.SoundsEnabled = stateExternal.SoundsEnabled;
                stateInternal.SoundsGain = stateExternal.SoundsGain;
                stateInternal.SoundsMeasureBeatBalance = stateExternal.SoundsMeasureBeatBalance;
                stateInternal.MeasureSoundsEnabled = stateExternal.MeasureSoundsEnabled;
            }
        }

        void IStateManagerSite<SavedState>.SetModified(bool notifyParentSong)
        {
            // Tags the change as coming from the state manager, while direct edits use
            // ModifySource.Metronome.
            _owner.SetModified(notifyParentSong, ModifySource.MetronomeStateManager);
        }

        #endregion

        #region IObjectWithState Members

        /// <summary>
        /// Same string that GetTransportId returns.
        /// </summary>
        public string id { get { return "metronome"; } }

        IEnumerable<StateBehaviour> IObjectWithState.GetSupportedBehaviours()
        {
            yield return new StateBehaviour(Behaviour.TimeSignature, Translation.T("Time Signature"));
            yield return new StateBehaviour(Behaviour.Tempo, Translation.T("Tempo"));
            yield return new StateBehaviour(Behaviour.MasterTransport, Translation.T("Master Transport"));
            // Sounds is offered as a state behaviour only in per-song mode, matching LoadState.
            if(PerSongSounds)
                yield return new StateBehaviour(Behaviour.Sounds, Translation.T("Sounds"));
        }

        string IObjectWithState.ObjectKindDisplayName
        {
            get { return Translation.T("Metronome"); }
        }

        IStateManager IObjectWithState.StateManager
        {
            get { return _stateManager; }
        }

        RackBase IObjectWithState.RackBase
        {
            get { return _owner; }
        }

        #endregion

        #region IObjectWithTransport Members

        string IObjectWithTransport.GetTransportDisplayName()
        {
            return Translation.T("Metronome");
        }

        string IObjectWithTransport.GetTransportId()
        {
            return "metronome";
        }

        Transport IObjectWithTransport.GetTransport()
        {
            // The metronome's transport is the sequencer's own transport; Song makes the metronome
            // the default master.
            return _metronomeSequencer.Transport;
        }

        void IObjectWithTransport.OnSetMaster()
        {
        }

        void IObjectWithTransport.OnLostMaster()
        {
        }

		/// <summary>
		/// Stored on the song's TransportManager rather than here, so reading and writing it
		/// changes which object is the song's master.
		/// </summary>
		[JsonAttribute("masterTransportId")]
        public string MasterTransportId
        {
            get
            {
                return _owner.TransportManager.MasterObjectId;
            }
            set
            {
                _owner.TransportManager.MasterObjectId = value;
            }
        }

        /// <summary>
        /// Rewrites every saved state that named oldId as master so that it names newId.
        /// </summary>
        public void TransportReferenceRenamed(string oldId, string newId)
        {
            foreach(var i in _stateManager.SavedStates)
            {
                if (i.MasterTransportId == oldId)
                    i.MasterTransportId = newId;
            }
        }

        #endregion

        #region Environment

        /// <summary>
        /// A field initializer, so it exists before the constructor body and before any JSON-driven
        /// setter reaches it.
        /// </summary>
        MetronomeSequencer _metronomeSequencer = new MetronomeSequencer();

        /// <summary>
        /// Puts the sequencer and its transport in the environment's input execution group, then
        /// applies the current sound settings.
        /// </summary>
        internal void ConnectEnvironment()
        {
            _metronomeSequencer.Group = Environment.InputExecutionGroup;
            _metronomeSequencer.Transport.Group = Environment.InputExecutionGroup;
            ApplySoundSettings();
        }

        /// <summary>
        /// Clears both execution groups; sound settings are left in place.
        /// </summary>
        internal void DisconnectEnvironment()
        {
            _metronomeSequencer.Group = null;
            _metronomeSequencer.Transport.Group = null;
        }

        #endregion
    }
}
