/*
 * Exposes one media player rack module to the binding system: it lists the binding points a
 * control can target or read, applies incoming values to the player and reports changes back to
 * listeners. A subclass supplies the player through ResolveMediaPlayer, and nearly every method
 * resolves it again on each call rather than keeping it. While anyone listens, or when set up as a
 * fixed instance, Connect subscribes to the player's transport, display and end-of-track events.
 * DetectAndFireChanges and OnTransportStateChanged compare current player values with the cached
 * previous ones and fire only the ids that changed. Audio level is handled apart from value
 * listeners, through a list of event listeners fed by the app's audio peak bindings manager.
 */
using System;
using System.Collections.Generic;
using Obvolio.Core;
using Obvolio.Utils;
using System.Collections;
using System.ComponentModel;
using Topten.JsonKit;
using System.Linq;
using System.IO;

namespace Obvolio.Racks
{
    /// <summary>
    /// Bindable member implementation for the media player rack module
    /// </summary>
    public abstract class MediaPlayerBinding : 
        IBindableValue,
        IBindable,
        IBindableObjectValue,
        IBindableValueChangeSource,
        IBindableEventSource,
        IIndexedBindable,
        IAudioPeakBindingListener,
        IBindableWithParameters
    {
        /// <summary>
        /// A list of all bindings
        /// </summary>
        public enum ID
        {
            /// <summary>
            /// Binding point ids are these members' implicit values, starting at 0 for Play and
            /// rising by one in declaration order; they are cast to int or long throughout, so
            /// inserting or reordering a member renumbers every member after it.
            /// </summary>
            Play,
            Pause,
            Stop,
            PlayPause,
            PlayStop,
            PlayFromStart,
            Solo,
            SoloExclusive,
            SoloControl,
            Gain,
            Speed,
            Fade,
            Pan,
            SelectedFileScaled,
            SelectedFileIndex,
            NextPreset,
            PreviousPreset,
            SelectPlayRangeScaled,
            SelectPlayRangeIndex,
            NextPlayRange,
            PreviousPlayRange,
            ClearPlayRange,
            SelectedFileName,
            Name,
            Notes,
            IsPlaying,
            IsPaused,
            IsStopped,
            State,
            Color,
            OnPlay,
            OnPause,
            OnResume,
            OnStop,
            OnPlayOrResume,
            OnStopOrPause,
            OnEndOfTrack,
            PlayNextPreset,
            PlayPreviousPreset,
            PlayNextPlayRange,
            PlayPreviousPlayRange,
            NextMarker,
            PreviousMarker,
            MarkerByNumber,
            MarkerWithNumber,
            AudioLevel,
            FastForwardSpeed1,
            RewindSpeed1,
            FastForwardSpeed2,
            RewindSpeed2,
            MusicalFastForwardSpeed1,
            MusicalRewindSpeed1,
            MusicalFastForwardSpeed2,
            MusicalRewindSpeed2,
            RealtimeFastForwardSpeed1,
            RealtimeRewindSpeed1,
            RealtimeFastForwardSpeed2,
            RealtimeRewindSpeed2,
        }

        /// <summary>
        /// Resolve the target media player
        /// </summary>
        /// <returns></returns>
        protected abstract MediaPlayer ResolveMediaPlayer();
        /// <summary>
        /// Back the explicit IBindable.Class and IBindable.DisplayName members further down, so a
        /// subclass decides both.
        /// </summary>
        protected abstract IBindingClass GetBindingClass();
        protected abstract string GetDisplayName();

        /// <summary>
        /// The player whose events are subscribed right now; Connect compares against it to skip
        /// work, and Disconnect needs it to unsubscribe from the same instance.
        /// </summary>
        MediaPlayer _connectedPlayer = null;
        /// <summary>
        /// The -1000 and -1 starting values can't match any real reading, so the first comparison
        /// after connecting always differs and fires every id once.
        /// </summary>
        TransportState _previousState = (TransportState)(-1000);
        float _previousGain = -1000;
        float _previousPan = -1000;
        float _previousFade = -1000;
        float _previousSpeed = -1000;
        int _previousFileIndex = -1000;
        int _previousFileCount = -1000;
        int _previousPlayRangeIndex = -1000;
        int _previousPlayRangeCount = -1000;
        /// <summary>
        /// Null means nothing has been seen yet, which makes the first solo comparison fire
        /// whatever the player reports.
        /// </summary>
        bool? _prevSolo = null;
        bool? _prevSoloControl = null;
        BasicColor _previousColor = (BasicColor)(-1);
        /// <summary>
        /// The three strings start as null, and the empty-string fallback used when no player
        /// resolves is not equal to null, so the first pass fires Name, Notes and SelectedFileName
        /// too.
        /// </summary>
        string _previousName;
        string _previousPresetName;
        string _previousNotes;
        /// <summary>
        /// Set by InitFixedInstance; once true, listener changes no longer connect or disconnect
        /// this binding.
        /// </summary>
        bool _isFixedInstance = false;

        /// <summary>
        /// Created lazily by the first AudioLevel registration; it stays null until then, so
        /// callers check for null before reading Count.
        /// </summary>
        List<IBindableEventListener> _audioPeakListeners;
        /// <summary>
        /// The peaks object currently registered with the audio peak bindings manager, used to tell
        /// whether a fresh resolve points at the same object.
        /// </summary>
        IAudioPeaks _connectedPeaks = null;

        public MediaPlayerBinding()
        {
            // Hands the change source a callback so this object learns when its value listeners
            // come and go, which drives connecting and disconnecting.
            _valueChangeSource.AnyListenersChanged = OnAnyListenersChanged;
        }

        void OnAnyListenersChanged()
        {
            // A fixed instance connected itself in InitFixedInstance and stays connected even when
            // the last listener leaves.
            if (_isFixedInstance)
                return;

            // Audio level listeners count as well as value listeners, so either kind keeps the
            // binding registered and connected.
            if (_valueChangeSource.AnyListeners || (_audioPeakListeners != null && _audioPeakListeners.Count > 0))
            {
                // Setup listeners and request an update
                ObvolioApp.Instance.RegisterIndexedBindable(this);
                // Connect returns at once if the resolved player is already the connected one, so
                // repeated listener changes are cheap.
                Connect(ResolveMediaPlayer());
            }
            else
            {
                // With no listeners of either kind left, the binding leaves the app's
                // indexed-bindable list and drops its player subscriptions.
                ObvolioApp.Instance.RevokeIndexedBindable(this);
                Disconnect();
            }
        }

        /// <summary>
        /// Re-resolves the player, which may now be a different instance; Connect and
        /// ConnectPeakListener do nothing when the resolved object has not changed.
        /// </summary>
        void IIndexedBindable.OnObjectIndiciesChanged()
        {
            if (_valueChangeSource.AnyListeners)
            {
                // Only value listeners lead to a player connection here, and only audio level
                // listeners lead to a peak connection below, so each side is refreshed only when
                // someone uses it.
                Connect(ResolveMediaPlayer());
            }
            if (_audioPeakListeners != null && _audioPeakListeners.Count > 0)
            {
                ConnectPeakListener();
            }
        }

        /// <summary>
        /// Switches the event subscriptions to the given player, then fires the initial events.
        /// Passing null while nothing is connected returns at the equality check, because null
        /// equals null.
        /// </summary>
        protected void Connect(MediaPlayer player)
        {
            if (_connectedPlayer == player)
                return;

            // Unsubscribes the old player before taking the new one, so events from both can't
            // arrive at once.
            Disconnect();

            if (player != null)
            {
                _connectedPlayer = player;
                _connectedPlayer.TransportStateChanged += OnTransportStateChanged;
                _connectedPlayer.UpdateDisplay += DetectAndFireChanges;
                _connectedPlayer.EndOfTrack += OnEndOfTrack;
            }

            // Fire initial events
            OnTransportStateChanged();
            // Both handlers resolve the player again rather than using the argument, and compare
            // against the cached previous values, so listeners see the values of the current
            // player.
            DetectAndFireChanges();
        }

        /// <summary>
        /// Only removes handlers from the player; the cached previous values stay, so after a
        /// reconnect only values that differ from the last reading fire.
        /// </summary>
        protected void Disconnect()
        {
            if (_connectedPlayer != null)
            {
                _connectedPlayer.TransportStateChanged -= OnTransportStateChanged;
                _connectedPlayer.UpdateDisplay -= DetectAndFireChanges;
                _connectedPlayer.EndOfTrack -= OnEndOfTrack;
                _connectedPlayer = null;
            }
        }

        /// <summary>
        /// Marks the binding fixed and connects straight away, with no listener needed;
        /// OnAnyListenersChanged ignores it from then on.
        /// </summary>
        public void InitFixedInstance()
        {
            _isFixedInstance = true;
            Connect(ResolveMediaPlayer());
        }

        void OnTransportStateChanged()
        {
            var player = ResolveMediaPlayer();
            // With no player, the state reads as Stopped, so losing the player looks to listeners
            // like a stop.
            TransportState newState = player != null ? player.TransportState : TransportState.Stopped;

            // Events fire only on a real change of state, so repeated notifications of the same
            // state fire nothing.
            if (newState != _previousState)
            {
                // OnPlay needs the state before to be Stopped and OnResume needs it to be Paused.
                // Coming from the starting sentinel straight to Playing fires OnPlayOrResume but
                // neither OnPlay nor OnResume.
                if (newState == TransportState.Playing &&  _previousState == TransportState.Stopped)
                    _valueChangeSource.Fire((int)ID.OnPlay);

                if (newState == TransportState.Playing && _previousState == TransportState.Paused)
                    _valueChangeSource.Fire((int)ID.OnResume);

                if (newState == TransportState.Playing)
                    _valueChangeSource.Fire((int)ID.OnPlayOrResume);

                if (newState == TransportState.Paused)
                    _valueChangeSource.Fire((int)ID.OnPause);

                if (newState == TransportState.Stopped)
                    _valueChangeSource.Fire((int)ID.OnStop);

                if (newState == TransportState.Stopped || newState == TransportState.Paused)
                    _valueChangeSource.Fire((int)ID.OnStopOrPause);

                // Each Is* flag fires when its state is entered or left, because that is when its
                // 0/1 value changes; going from Paused to Playing, for example, fires IsPlaying
                // and IsPaused but not IsStopped.
                if (newState == TransportState.Playing || _previousState == TransportState.Playing)
                    _valueChangeSource.Fire((int)ID.IsPlaying);

                if (newState == TransportState.Paused || _previousState == TransportState.Paused)
                    _valueChangeSource.Fire((int)ID.IsPaused);

                if (newState == TransportState.Stopped || _previousState == TransportState.Stopped)
                    _valueChangeSource.Fire((int)ID.IsStopped);

                _valueChangeSource.Fire((int)ID.State);

                // Stored last so every comparison above sees the state from before this change.
                _previousState = newState;
            }
        }

        /// <summary>
        /// Fires every time the player raises EndOfTrack; nothing is cached, so repeated ends each
        /// fire.
        /// </summary>
        void OnEndOfTrack()
        {
            _valueChangeSource.Fire((int)ID.OnEndOfTrack);
        }

        /// <summary>
        /// Runs on each UpdateDisplay from the player and once on Connect. Every tracked value is
        /// read, compared with its cached copy, stored, and its id fired only when it differs, so a
        /// display refresh with nothing changed fires nothing.
        /// </summary>
        void DetectAndFireChanges()
        {
            var player = ResolveMediaPlayer();

            // With no player each value falls back to a neutral reading: solo off, gain, pan and
            // fade 0, speed 1, indexes and counts 0, empty strings and color 0.
            bool solo = player != null ? player.Solo : false;
            if (!_prevSolo.HasValue || _prevSolo.Value != solo)
            {
                _prevSolo = solo;
                _valueChangeSource.Fire((int)ID.Solo);
            }

            bool soloControl = player != null ? player.SoloControl : false;
            if (!_prevSoloControl.HasValue || _prevSoloControl.Value != soloControl)
            {
                _prevSoloControl = soloControl;
                _valueChangeSource.Fire((int)ID.SoloControl);
            }

            float fGain = player != null ? player.Gain : 0;
            if (_previousGain != fGain)
            {
                _previousGain = fGain;
                _valueChangeSource.Fire((int)ID.Gain);
            }

            float pan = player != null ? player.PanPosition : 0;
            if (_previousPan != pan)
            {
                _previousPan = pan;
                _valueChangeSource.Fire((int)ID.Pan);
            }

            float fade = player != null ? player.FadePosition : 0;
            if (_previousFade != fade)
            {
                _previousFade = fade;
                _valueChangeSource.Fire((int)ID.Fade);
            }

            float speed = player != null ? player.Speed : 1;
            if (_previousSpeed != speed)
            {
                _previousSpeed = speed;
                _valueChangeSource.Fire((int)ID.Speed);
            }

            // The scaled file selection depends on both the index and the file count, so it fires
            // when either changes, while the indexed one fires only when the index moves; for
            // example, adding a file with the selection kept fires only SelectedFileScaled.
            int selectedFileIndex = player != null ? player.SelectedFileIndex : 0;
            int fileCount = player != null ? player.Files.Count : 0;
            bool fileIndexChanged = selectedFileIndex != _previousFileIndex;
            bool fileCountChanged = fileCount != _previousFileCount;
            // Both caches are updated before firing, so a listener that reads values during the
            // fire finds them already current.
            _previousFileCount = fileCount;
            _previousFileIndex = selectedFileIndex;
            if (fileIndexChanged)
            {
                _valueChangeSource.Fire((int)ID.SelectedFileIndex);
            }
            if (fileIndexChanged || fileCountChanged)
            {
                _valueChangeSource.Fire((int)ID.SelectedFileScaled);
            }

            // Same rule as files: the scaled play range value follows index and count, and the
            // indexed one follows the index alone.
            int selectedPlayRangeIndex = player != null ? player.SelectedPlayRangeIndex : 0;
            int playRangeCount = player != null ? player.PlayRangeCount : 0;
            bool playRangeIndexChanged = selectedPlayRangeIndex != _previousPlayRangeIndex;
            bool playRangeCountChanged = playRangeCount != _previousPlayRangeCount;
            _previousPlayRangeCount = playRangeCount;
            _previousPlayRangeIndex = selectedPlayRangeIndex;
            if (playRangeIndexChanged)
            {
                _valueChangeSource.Fire((int)ID.SelectPlayRangeIndex);
            }
            if (playRangeIndexChanged || playRangeCountChanged)
            {
                _valueChangeSource.Fire((int)ID.SelectPlayRangeScaled);
            }

            // The SelectedFileName id is driven by the selected preset's name.
            string selectedPreset = player != null ? player.SelectedPresetName : "";
            if (selectedPreset != _previousPresetName)
            {
                _previousPresetName = selectedPreset;
                _valueChangeSource.Fire((int)ID.SelectedFileName);
            }

            string name = player != null ? player.Name : "";
            if (name != _previousName)
            {
                _previousName = name;
                _valueChangeSource.Fire((int)ID.Name);
            }

            string notes = player != null ? player.UserNotes : "";
            if (notes != _previousNotes)
            {
                _previousNotes = notes;
                _valueChangeSource.Fire((int)ID.Notes);
            }

            // The player color is stored as the same BasicColor enum used for the cached value,
            // with -1 as the unset sentinel.
            BasicColor fColor = player != null ? player.Color : 0;
            if (fColor != _previousColor)
            {
                _previousColor = fColor;
                _valueChangeSource.Fire((int)ID.Color);
            }
        }

        #region IBindable Members

        /// <summary>
        /// Both are forwarded to the abstract methods above, so they are resolved on every read.
        /// </summary>
        IBindingClass IBindable.Class => GetBindingClass();
        string IBindable.DisplayName => GetDisplayName();

        /// <summary>
        /// Holds this binding's value listeners; firing an id through it notifies those listeners,
        /// and its AnyListenersChanged callback was set in the constructor.
        /// </summary>
        BindingValueChangeSource _valueChangeSource = new BindingValueChangeSource();
        public BindingValueChangeSource ValueChangeSource => _valueChangeSource;

        string IBindable.GetBindingPointPickerTitle(bool target)
        {
            return Translation.T("Control");
        }

        /// <summary>
        /// Yields points lazily in the order a picker will show them. The sources and targets flags
        /// filter them: Gain through SelectedFileIndex, Solo, SoloControl and Color are yielded
        /// whatever the flags, while the transport commands need targets and the state flags, names
        /// and On* events need sources.
        /// </summary>
        IEnumerable<BindingPoint> IBindable.GetBindingPoints(bool sources, bool targets)
        {
            if (targets)
            {
                // Each point pairs an ID with a text key that is separate from the enum name, for
                // example NextPreset uses "nextFile", so one can't be derived from the other.
                yield return new BindingPoint((int)ID.Play, "play", Translation.T("Play"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.PlayFromStart, "playFromStart", Translation.T("Play from Start"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.Pause, "pause", Translation.T("Pause"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.Stop, "stop", Translation.T("Stop"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.PlayPause, "playPause", Translation.T("Play/Pause"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.PlayStop, "playStop", Translation.T("Play/Stop"), BindingPointKind.Toggle);
            }
            yield return new BindingPoint((int)ID.Gain, "gain", Translation.T("Gain"), BindingPointKind.Gain);
            yield return new BindingPoint((int)ID.Speed, "speed", Translation.T("Speed"), BindingPointKind.Math);
            yield return new BindingPoint((int)ID.Pan, "pan", Translation.T("Pan"), BindingPointKind.Math);
            yield return new BindingPoint((int)ID.Fade, "fade", Translation.T("Fade"), BindingPointKind.Math);
            yield return new BindingPoint((int)ID.SelectedFileScaled, "selectFileScaled", Translation.T("Select File Scaled"), BindingPointKind.Math);
            yield return new BindingPoint((int)ID.SelectedFileIndex, "selectFileIndexes", Translation.T("Select File Indexed"), BindingPointKind.Program);
            if (sources)
            {
                // Read through GetBindableObjectValue as a string rather than a float, which is
                // why it is an ObjectValue point offered only as a source.
                yield return new BindingPoint((int)ID.SelectedFileName, "selectedFileName", Translation.T("Selected File Name"), BindingPointKind.ObjectValue);
            }
            if (targets)
            {
                yield return new BindingPoint((int)ID.NextPreset, "nextFile", Translation.T("Next File"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.PreviousPreset, "previousFile", Translation.T("Previous File"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.NextPlayRange, "nextPlayRange", Translation.T("Next Play Range"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.PreviousPlayRange, "previousPlayRange", Translation.T("Previous Play Range"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.SelectPlayRangeScaled, "selectPlayRangeScaled", Translation.T("Select Play Range Scaled"), BindingPointKind.Math);
                yield return new BindingPoint((int)ID.SelectPlayRangeIndex, "selectPlayRangeIndexed", Translation.T("Select Play Range Indexed"), BindingPointKind.Program);
                yield return new BindingPoint((int)ID.ClearPlayRange, "clearPlayRange", Translation.T("Clear Play Range"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.PlayNextPreset, "playNextFile", Translation.T("Play Next File"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.PlayPreviousPreset, "playPreviousFile", Translation.T("Play Previous File"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.PlayNextPlayRange, "playNextRange", Translation.T("Play Next Range"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.PlayPreviousPlayRange, "playPreviousRange", Translation.T("Play Previous Range"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.NextMarker, "nextMarker", Translation.T("Next Marker"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.PreviousMarker, "previousMarker", Translation.T("Previous Marker"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.MarkerByNumber, "markerByNumber", Translation.T("Marker By Number"), BindingPointKind.Class);
                // This point carries a value parameter; GetParameters supplies the marker number
                // picker for it, and the chosen number reaches SetBindableValue as param.
                yield return new BindingPoint((int)ID.MarkerWithNumber, "markerWithNumber", Translation.T("Marker With Number"), BindingPointKind.Switch)
                {
                    ParameterKind = BindingPointParameterKind.Value,
                };
                // The plain fast-forward and rewind points pick the musical or real-time transport
                // mode by the selected file's time format, while the Musical and Realtime points
                // below always use the mode in their name.
                yield return new BindingPoint((int)ID.FastForwardSpeed1, "FastForwardSpeed1", Translation.T("Fast-Forward (Speed 1)"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.RewindSpeed1, "RewindSpeed1", Translation.T("Rewind (Speed 1)"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.FastForwardSpeed2, "FastForwardSpeed2", Translation.T("Fast-Forward (Speed 2)"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.RewindSpeed2, "RewindSpeed2", Translation.T("Rewind (Speed 2)"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.MusicalFastForwardSpeed1, "MusicalFastForwardSpeed1", Translation.T("Musical Fast-Forward (Speed 1)"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.MusicalRewindSpeed1, "MusicalRewindSpeed1", Translation.T("Musical Rewind (Speed 1)"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.MusicalFastForwardSpeed2, "MusicalFastForwardSpeed2", Translation.T("Musical Fast-Forward (Speed 2)"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.MusicalRewindSpeed2, "MusicalRewindSpeed2", Translation.T("Musical Rewind (Speed 2)"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.RealtimeFastForwardSpeed1, "RealtimeFastForwardSpeed1", Translation.T("Real-time Fast-Forward (Speed 1)"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.RealtimeRewindSpeed1, "RealtimeRewindSpeed1", Translation.T("Real-time Rewind (Speed 1)"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.RealtimeFastForwardSpeed2, "RealtimeFastForwardSpeed2", Translation.T("Real-time Fast-Forward (Speed2)"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.RealtimeRewindSpeed2, "RealtimeRewindSpeed2", Translation.T("Real-time Rewind (Speed 2)"), BindingPointKind.Toggle);
            }
            if (sources)
            {
                yield return new BindingPoint((int)ID.IsPlaying, "playing", Translation.T("Is Playing"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.IsPaused, "paused", Translation.T("Is Paused"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.IsStopped, "stopped", Translation.T("Is Stopped"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.State, "state", Translation.T("State"), BindingPointKind.Enum);
            }
            yield return new BindingPoint((int)ID.Solo, "solo", Translation.T("Solo"), BindingPointKind.Toggle);
            if (targets)
            {
                yield return new BindingPoint((int)ID.SoloExclusive, "soloExclusive", Translation.T("Solo Exclusive"), BindingPointKind.Toggle);

            }
            yield return new BindingPoint((int)ID.SoloControl, "soloControl", Translation.T("Solo Control"), BindingPointKind.Toggle);
            if (sources)
            {
                // Audio level is an event: it is fed through IBindableEventSource registration and
                // OnAudioPeakChanged, not through the value change source or GetBindableValue.
                yield return new BindingPoint((int)ID.AudioLevel, "audioLevel", Translation.T("Audio Level"), BindingPointKind.GainSourceOnly)
                {
                    IsEvent = true,
                };
                yield return new BindingPoint((int)ID.Name, "name", Translation.T("Name"), BindingPointKind.ObjectValue);
                yield return new BindingPoint((int)ID.Notes, "notes", Translation.T("Comments"), BindingPointKind.ObjectValue);
                yield return new BindingPoint((int)ID.OnPlay, "onPlay", Translation.T("On Play"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.OnPause, "onPause", Translation.T("On Pause"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.OnResume, "onResume", Translation.T("On Resume"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.OnStop, "onStop", Translation.T("On Stop"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.OnPlayOrResume, "onPlayOrResume", Translation.T("On Play or Resume"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.OnStopOrPause, "onStopOrPause", Translation.T("On Stop or Pause"), BindingPointKind.Switch);
                yield return new BindingPoint((int)ID.OnEndOfTrack, "onEndOfTrack", Translation.T("On End of Track/Range"), BindingPointKind.Switch);
            }
            yield return new BindingPoint((int)ID.Color, "color", Translation.T("Color"), BindingPointKind.Enum);
        }

        /// <summary>
        /// Handle changes to target values
        /// </summary>
        /// <param name="bindingPoint">The binding point ID</param>
        /// <param name="value">The new value</param>
        void IBindableValue.SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
        {
            // With no player resolved, every incoming target value is ignored.
            var player = ResolveMediaPlayer();
            if (player == null)
                return;

            switch ((ID)bindingPoint)
            {
                case ID.Play:
                    player.Play();
                    break;

                // Calls StopPlay and then Play, so this differs from Play only in the stop that
                // runs first.
                case ID.PlayFromStart:
                    player.StopPlay();
                    player.Play();
                    break;

                case ID.Pause:
                    player.Pause();
                    break;
                
                case ID.Stop:
                    player.StopPlay();
                    break;
                
                case ID.PlayPause:
                    // Values above 0.5 play and anything else pauses; 1 plays, 0 pauses, and
                    // exactly 0.5 also pauses.
                    if (value > 0.5f)
                        player.Play();
                    else
                        player.Pause();
                    break;

                // Same threshold as PlayPause, but the low side calls StopPlay instead of Pause.
                case ID.PlayStop:
                    if (value > 0.5f)
                        player.Play();
                    else
                        player.StopPlay();
                    break;

                case ID.Solo:
                    player.Solo = Binding.ResolveSwitch(value);
                    break;

                case ID.SoloExclusive:
                    // Exclusive solo goes through the player's owner rather than the player
                    // itself.
                    player.Owner.SetSoloExclusive(player, Binding.ResolveSwitch(value));
                    break;

                case ID.SoloControl:
                    player.SoloControl = Binding.ResolveSwitch(value);
                    break;

                case ID.SelectedFileScaled:
                    // Map the range 0..1 to 0..(fileCount-1)
                    if (player.Files.Count < 1)
                        return;

                    // Maps 0..1 onto file indexes, rounding with +0.49 before truncation. With 5
                    // files, 0.6 gives 4 * 0.6 + 0.49 = 2.89, which becomes index 2, and 1.0 gives
                    // 4.49, which becomes the last index, 4.
                    int indexF = (int)((player.Files.Count - 1) * value + 0.49);
                    player.SelectedFileIndex = indexF;
                    break;

                case ID.SelectedFileIndex:
                    // The cast truncates, so 2.7 selects index 2; values outside 0..Files.Count-1
                    // are ignored.
                    int i = (int)value;
                    if (i >= 0 && i < player.Files.Count)
                        player.SelectedFileIndex = i;
                    break;

                case ID.NextPreset:
                    player.NextFile(1);
                    break;

                case ID.PlayNextPreset:
                    // Advances and plays when a later preset exists. On the last one, for example
                    // selected 2 of 3 presets, 3 < 3 fails, so it returns to the first preset when
                    // any exist and stops.
                    if (player.SelectedPreset+1 < player.PresetCount)
                    {
                        player.NextFile(1);
                        player.Play();
                    }
                    else
                    {
                        if (player.PresetCount > 0)
                            player.SelectedFileIndex = 0;
                        player.StopPlay();
                    }
                    break;

                case ID.PlayPreviousPreset:
                    // On the first preset it stops without changing the selection.
                    if (player.SelectedPreset > 0)
                    {
                        player.NextFile(-1);
                        player.Play();
                    }
                    else
                    {
                        player.StopPlay();
                    }
                    break;

                case ID.PlayNextPlayRange:
                    // On the last play range it selects the first range of the selected file by
                    // name but makes no play or stop call.
                    if (player.SelectedPlayRangeIndex + 1 < player.PlayRangeCount)
                    {
                        player.NextPlayRange(1);
                        player.Play();
                    }
                    else
                    {
                        if (player.SelectedFile != null && player.PlayRangeCount > 0)
                            player.SelectedPlayRange = player.SelectedFile.PlayRanges[0].Name;
                    }
                    break;

                case ID.PlayPreviousPlayRange:
                    // On the first play range it selects the file's first range by name and then
                    // stops.
                    if (player.SelectedPlayRangeIndex > 0)
                    {
                        player.NextPlayRange(-1);
                        player.Play();
                    }
                    else
                    {
                        if (player.SelectedFile != null && player.PlayRangeCount > 0)
                            player.SelectedPlayRange = player.SelectedFile.PlayRanges[0].Name;
                        player.StopPlay();
                    }
                    break;

                case ID.PreviousPreset:
                    player.NextFile(-1);
                    break;

                case ID.SelectPlayRangeScaled:
                    // Map the range 0..1 to 0..(playRangeCount)
                    var file = player.SelectedFile;
                    if (file == null)
                        return;

                    if (file.PlayRanges.Count < 1)
                        return;
                    // Index 0 means no play range and 1..Count pick PlayRanges[index-1], so the
                    // scale covers Count+1 positions. With 3 ranges, 0 gives 0.49, which clears;
                    // 0.5 gives 1.99, which picks the first range; 1.0 gives 3.49, which picks the
                    // last.
                    int indexR = (int)(file.PlayRanges.Count * value + 0.49);
                    if (indexR == 0)
                    {
                        file.CurrentPlayRange = null;
                    }
                    else
                    {
                        file.CurrentPlayRange = file.PlayRanges[indexR - 1];
                    }
                    break;

                case ID.SelectPlayRangeIndex:
                    var file2 = player.SelectedFile;
                    if (file2 == null)
                        return;

                    {
                        // Numbering is 1-based because 0 means no play range; the cast truncates,
                        // and values below 0 or above the range count change nothing.
                        int indexP = (int)value;
                        if (indexP == 0)
                        {
                            file2.CurrentPlayRange = null;
                        }
                        else if (indexP > 0 && indexP <= file2.PlayRanges.Count)
                        {
                            file2.CurrentPlayRange = file2.PlayRanges[indexP - 1];
                        }
                    }
                    break;

                case ID.NextPlayRange:
                    player.NextPlayRange(1);
                    break;

                case ID.PreviousPlayRange:
                    player.NextPlayRange(-1);
                    break;

                case ID.ClearPlayRange:
                    if (player.SelectedFile == null)
                        return;
                    // Clearing works on the selected file; with no selected file the call returns
                    // without effect.
                    player.SelectedFile.CurrentPlayRange = null;
                    break;

                case ID.Gain:
                    // Gain, pan, fade and speed are written as received, with no clamping here;
                    // GetBindableRange reports the expected ranges for pan, fade and speed.
                    player.Gain = value;
                    break;

                case ID.Pan:
                    player.PanPosition = value;
                    break;

                case ID.Fade:
                    player.FadePosition = value;
                    break;

                case ID.Speed:
                    player.Speed = value;
                    break;

                case ID.Color:
                    // Values from 0 to 15 inclusive are cast to BasicColor and others are ignored;
                    // a fractional value such as 3.6 truncates to 3.
                    if (value >= 0 && value <= 15)
                    {
                        player.Color = (BasicColor)(int)value;
                    }
                    break;

                case ID.NextMarker:
                    player.NextMarker();
                    break;

                case ID.PreviousMarker:
                    player.PreviousMarker();
                    break;

                case ID.MarkerByNumber:
                    // The value is truncated to a marker number, so 3.9 jumps to marker 3.
                    player.JumpToMarker((int)value);
                    break;

                case ID.MarkerWithNumber:
                    // Uses the point's stored parameter chosen in the marker picker, not the
                    // incoming value, so any trigger value jumps to the same marker.
                    player.JumpToMarker(param);
                    break;

                case ID.FastForwardSpeed1:
                    // With no player or no selected file, IsMusicalTimeFormat is false and the
                    // real-time mode is used.
                    if (IsMusicalTimeFormat)
                        SetPlayMode(TransportPlayMode.MusicalForward1, value);
                    else
                        SetPlayMode(TransportPlayMode.RealTimeForward1, value);
                    break;

                case ID.RewindSpeed1:
                    if (IsMusicalTimeFormat)
                        SetPlayMode(TransportPlayMode.MusicalReverse1, value);
                    else
                        SetPlayMode(TransportPlayMode.RealTimeReverse1, value);
                    break;

                case ID.FastForwardSpeed2:
                    if (IsMusicalTimeFormat)
                        SetPlayMode(TransportPlayMode.MusicalForward2, value);
                    else
                        SetPlayMode(TransportPlayMode.RealTimeForward2, value);
                    break;

                case ID.RewindSpeed2:
                    if (IsMusicalTimeFormat)
                        SetPlayMode(TransportPlayMode.MusicalReverse2, value);
                    else
                        SetPlayMode(TransportPlayMode.RealTimeReverse2, value);
                    break;

                case ID.MusicalFastForwardSpeed1:
                    SetPlayMode(TransportPlayMode.MusicalForward1, value);
                    break;

                case ID.MusicalRewindSpeed1:
                    SetPlayMode(TransportPlayMode.MusicalReverse1, value);
                    break;

                case ID.MusicalFastForwardSpeed2:
                    SetPlayMode(TransportPlayMode.MusicalForward2, value);
                    break;

                case ID.MusicalRewindSpeed2:
                    SetPlayMode(TransportPlayMode.MusicalReverse2, value);
                    break;

                case ID.RealtimeFastForwardSpeed1:
                    SetPlayMode(TransportPlayMode.RealTimeForward1, value);
                    break;

                case ID.RealtimeRewindSpeed1:
                    SetPlayMode(TransportPlayMode.RealTimeReverse1, value);
                    break;

                case ID.RealtimeFastForwardSpeed2:
                    SetPlayMode(TransportPlayMode.RealTimeForward2, value);
                    break;

                case ID.RealtimeRewindSpeed2:
                    SetPlayMode(TransportPlayMode.RealTimeReverse2, value);
                    break;
            }
        }


        /// <summary>
        /// Reads the selected file's time format and is false when no player or no selected file
        /// resolves.
        /// </summary>
        bool IsMusicalTimeFormat
        {
            get
            {
                var file = ResolveMediaPlayer()?.SelectedFile;
                if (file == null)
                    return false;

                return file.TimeFormat == TimeFormat.Musical;
            }
        }

        /// <summary>
        /// Reports 1 only when a transport exists on the connected file and its play mode equals
        /// the given one, and 0 otherwise; it backs the fast-forward and rewind toggles in
        /// GetBindableValue.
        /// </summary>
        float IsPlayMode(TransportPlayMode playMode)
        {
            // Both this and SetPlayMode reach the transport through ConnectedFile, while
            // IsMusicalTimeFormat looks at SelectedFile.
            var transport = ResolveMediaPlayer()?.ConnectedFile?.FilePlayer.Transport;
            if (transport == null)
                return 0;

            if (transport.PlayMode != playMode)
                return 0;

            return 1;
        }

        void SetPlayMode(TransportPlayMode mode, float value)
        {
            var transport = ResolveMediaPlayer()?.ConnectedFile?.FilePlayer.Transport;
            if (transport == null)
                return;

            // Below 0.5 the transport returns to Normal and at or above 0.5 it takes the requested
            // mode, so a toggle at 1 enters the mode and at 0 leaves it.
            var target = value < 0.5f ? TransportPlayMode.Normal : mode;
            transport.PlayMode = target;
        }

        /// <summary>
        /// Handle queries for bindable value
        /// </summary>
        /// <param name="bindingPoint">The binding point ID</param>
        /// <returns>The value of the bindable</returns>
        public float GetBindableValue(long bindingPoint)
        {
            // With no player every readable point reads as 0, including the default case, which
            // would otherwise throw.
            var player = ResolveMediaPlayer();
            if (player == null)
                return 0;

            switch ((ID)bindingPoint)
            {
                case ID.Solo:
                // SoloExclusive reads back the plain Solo flag, since both are toggles over the
                // same player state.
                case ID.SoloExclusive:
                    return player.Solo ? 1 : 0;

                case ID.SoloControl:
                    return player.SoloControl ? 1 : 0;

                case ID.Gain:
                    return player.Gain;

                case ID.Pan:
                    return player.PanPosition;

                case ID.Fade:
                    return player.FadePosition;

                case ID.Speed:
                    return player.Speed;

                case ID.SelectedFileIndex:
                    return player.SelectedFileIndex;

                case ID.SelectedFileScaled:
                    // The scaled file value reads through SelectedPreset and PresetCount, while
                    // the setter writes SelectedFileIndex from Files.Count.
                    return Binding.SafeNormalize(player.SelectedPreset, player.PresetCount);

                case ID.SelectPlayRangeIndex:
                    return player.SelectedPlayRangeIndex;

                case ID.SelectPlayRangeScaled:
                    return Binding.SafeNormalize(player.SelectedPlayRangeIndex, player.PlayRangeCount);

                case ID.IsPlaying:
                    return player.TransportState == TransportState.Playing ? 1 : 0;

                case ID.IsStopped:
                    return player.TransportState == TransportState.Stopped ? 1 : 0;

                case ID.IsPaused:
                    return player.TransportState == TransportState.Paused ? 1 : 0;

                case ID.State:
                    return (int)player.TransportState;

                // Both play toggles read 1 only while Playing, so a paused or stopped player reads
                // 0 for each.
                case ID.PlayPause:
                    return player.TransportState == TransportState.Playing ? 1 : 0;

                case ID.PlayStop:
                    return player.TransportState == TransportState.Playing ? 1 : 0;

                case ID.Color:
                    return (int)player.Color;

                case ID.MarkerByNumber:
                    // Reads a fractional position between markers rather than the last marker
                    // jumped to.
                    return ApproximateMarkerNumber(player);

                case ID.FastForwardSpeed1:
                    if (IsMusicalTimeFormat)
                        return IsPlayMode(TransportPlayMode.MusicalForward1);
                    else
                        return IsPlayMode(TransportPlayMode.RealTimeForward1);

                case ID.RewindSpeed1:
                    if (IsMusicalTimeFormat)
                        return IsPlayMode(TransportPlayMode.MusicalReverse1);
                    else
                        return IsPlayMode(TransportPlayMode.RealTimeReverse1);

                case ID.FastForwardSpeed2:
                    if (IsMusicalTimeFormat)
                        return IsPlayMode(TransportPlayMode.MusicalForward2);
                    else
                        return IsPlayMode(TransportPlayMode.RealTimeForward2);

                case ID.RewindSpeed2:
                    if (IsMusicalTimeFormat)
                        return IsPlayMode(TransportPlayMode.MusicalReverse2);
                    else
                        return IsPlayMode(TransportPlayMode.RealTimeReverse2);

                case ID.MusicalFastForwardSpeed1:
                    return IsPlayMode(TransportPlayMode.MusicalForward1);

                case ID.MusicalRewindSpeed1:
                    return IsPlayMode(TransportPlayMode.MusicalReverse1);

                case ID.MusicalFastForwardSpeed2:
                    return IsPlayMode(TransportPlayMode.MusicalForward2);

                case ID.MusicalRewindSpeed2:
                    return IsPlayMode(TransportPlayMode.MusicalReverse2);

                case ID.RealtimeFastForwardSpeed1:
                    return IsPlayMode(TransportPlayMode.RealTimeForward1);

                case ID.RealtimeRewindSpeed1:
                    return IsPlayMode(TransportPlayMode.RealTimeReverse1);

                case ID.RealtimeFastForwardSpeed2:
                    return IsPlayMode(TransportPlayMode.RealTimeForward2);

                case ID.RealtimeRewindSpeed2:
                    return IsPlayMode(TransportPlayMode.RealTimeReverse2);

                // Ids with no readable value, such as Play, Stop, the On* events, AudioLevel and
                // the string points, reach here and throw.
                default:
                    {
                        throw new NotImplementedException("MediaPlayer::GetBindableValue()");
                    }
            }
        }

        /// <summary>
        /// Orders the selected file's markers by position and locates the transport position among
        /// them. Markers #1 at 100 and #2 at 500 give 1.5 for position 300 (past #1, before #2), 2
        /// for exactly 500, 2.5 for 600 (past the last marker), and 0 for 50 (before any marker).
        /// </summary>
        float ApproximateMarkerNumber(MediaPlayer mp)
        {
            // With no connected file there is no transport to read, so the result is 0.
            if (mp.ConnectedFile == null)
                return 0;

            var realTimeFrame = mp.ConnectedFile.FilePlayer.Transport.Position;
            // Positions come from the connected file's transport while the markers come from the
            // selected file.
            var markers = mp.SelectedFile.Markers.OrderBy(x => x.Position).ToArray();
            for (int i=0; i<markers.Length; i++)
            {
                if (realTimeFrame == markers[i].Position)
                    return markers[i].Number;

                // The inner test skips a marker when the position is past it but also past the
                // next one, so the loop keeps going until it reaches the marker just before the
                // position.
                if (realTimeFrame > markers[i].Position)
                {
                    if (i + 1 == markers.Length || realTimeFrame < markers[i + 1].Position)
                    {
                        return markers[i].Number + 0.5f;
                    }
                }
            }

            // Reached when no markers exist or the position lies before the first one.
            return 0;
        }

        /// <summary>
        /// Get a bindable object value
        /// </summary>
        /// <param name="bindingPoint">The binding point ID</param>
        /// <returns>An object value</returns>
        object IBindableObjectValue.GetBindableObjectValue(long bindingPoint)
        {
            // The empty string is returned before the switch, so an unknown id with no player
            // returns "" rather than throwing.
            var player = ResolveMediaPlayer();
            if (player == null)
                return "";

            switch ((ID)bindingPoint)
            {
                case ID.Name:
                    return player.Name;

                case ID.Notes:
                    return player.UserNotes;

                case ID.SelectedFileName:
                    return player.SelectedPresetName;

                default:
                    {
                        throw new NotImplementedException("MediaPlayer::GetBindableObjectValue()");
                    }
            }
        }

        /// <summary>
        /// Get the range of a variable
        /// </summary>
        /// <param name="bindingPoint">The binding point ID</param>
        /// <returns>A variable range</returns>
        public VariableRange GetBindableRange(long bindingPoint)
        {
            // Needs no player, so it answers the same whether or not one resolves; ids not listed
            // here, such as Gain or the switches, reach the default and throw.
            switch ((ID)bindingPoint)
            {
                case ID.Pan:
                    return new VariableRange(-1, 1);

                case ID.Fade:
                    return new VariableRange(-1, 1);

                case ID.Speed:
                    // Speed is reported as 0.1 to 2.5, with 1 as the fallback used when no player
                    // resolves.
                    return new VariableRange(0.1f, 2.5f);

                case ID.SelectedFileScaled:
                    return new VariableRange(0, 1);

                case ID.SelectPlayRangeScaled:
                    return new VariableRange(0, 1);

                case ID.State:
                    // The bound for State, which GetBindableValue reports as the integer cast of
                    // the transport state.
                    return new VariableRange(0, 2);

                case ID.Color:
                    // Reports 0 to 14 for Color, while SetBindableValue accepts values from 0 to
                    // 15.
                    return new VariableRange(0, 14);

                case ID.MarkerByNumber:
                    // The same 0 to 127 marker number span that MarkerNumberParameters enumerates
                    // and accepts.
                    return new VariableRange(0, 127);

                default:
                    {
                        throw new NotImplementedException("MediaPlayer::GetRange");
                    }
            }
        }

        #endregion

        #region IBindableWithParameters Members

        /// <summary>
        /// Only MarkerWithNumber takes a parameter; each call builds a fresh picker object and
        /// every other id returns null.
        /// </summary>
        public IBindableParameters GetParameters(long bindingPoint)
        {
            switch ((ID)bindingPoint)
            {
                case ID.MarkerWithNumber:
                    return new MarkerNumberParameters(this);

                default:
                    return null;
            }
        }

        #endregion

        #region IBindableWithParameters.MarkerNumbers

        /// <summary>
        /// Serves the marker number picker for MarkerWithNumber, holding the owning binding so it
        /// can look up marker names in the currently selected file.
        /// </summary>
        class MarkerNumberParameters : IBindableParametersPopup
        {
            MediaPlayerBinding _owner;

            public MarkerNumberParameters(MediaPlayerBinding owner)
            {
                _owner = owner;
            }

            public IEnumerable<int> EnumParameters()
            {
                // Enumerable.Range with start 0 and count 128 yields 0 through 127, the same
                // bounds ParseParameter accepts.
                return Enumerable.Range(0, 128);
            }

            public string FormatParameterTransient(int param)
            {
                // Resolves the selected file on each call, so the name shown follows whatever file
                // is selected at that moment.
                var file = _owner.ResolveMediaPlayer()?.SelectedFile;
                if (file != null)
                {
                    // Takes the first marker whose number matches; when none matches, or no file
                    // is selected, it falls back to the plain translated number.
                    var marker = file.Markers.FirstOrDefault(x => x.Number == param);
                    if (marker != null)
                    {
                        return $"#{param} - {marker.Name}";
                    }
                }

                return string.Format(Translation.T("#{0}"), param);
            }

            /// <summary>
            /// Unlike the transient form it never looks up a marker, so the text does not depend on
            /// the selected file.
            /// </summary>
            public string FormatParameter(int param)
            {
                return string.Format(Translation.T("#{0}"), param);
            }

            public string ParameterPopupTitle
            {
                get { return Translation.T("Choose Marker Number"); }
            }

            public int ParseParameter(string str)
            {
                int value;
                // Accepts only whole numbers from 0 to 127; anything else, including an empty
                // string or an out-of-range number, throws InvalidDataException.
                if (int.TryParse(str, out value))
                {
                    if (value >= 0 && value <= 127)
                        return value;
                }

                throw new InvalidDataException("Invalid parameter");
            }
        }
        #endregion

        #region IAudioPeakBindingListener Members

        void IBindableEventSource.Register(long bindingPoint, int sourceController, string name, IBindableEventListener listener)
        {
            // AudioLevel is the only event point handled; registration for any other id is
            // ignored.
            switch ((ID)bindingPoint)
            {
                case ID.AudioLevel:
                    {
                        if (_audioPeakListeners == null)
                        {
                            _audioPeakListeners = new List<IBindableEventListener>();
                        }
                        // The same listener can be added more than once, since List.Add accepts
                        // duplicates.
                        _audioPeakListeners.Add(listener);
                        // Only the first listener starts the peak connection and lets
                        // OnAnyListenersChanged register and connect the binding; later ones just
                        // join the list.
                        if (_audioPeakListeners.Count == 1)
                        {
                            ConnectPeakListener();
                            OnAnyListenersChanged();
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Takes no binding point because AudioLevel is the only event this object serves.
        /// </summary>
        void IBindableEventSource.Revoke(IBindableEventListener listener)
        {
            if (_audioPeakListeners != null)
            {
                // List.Remove removes one occurrence and does nothing when the listener is absent.
                _audioPeakListeners.Remove(listener);
                // When the list empties, the peak registration is dropped and
                // OnAnyListenersChanged runs, which disconnects the player too unless value
                // listeners remain or the instance is fixed.
                if (_audioPeakListeners.Count == 0)
                {
                    DisconnectPeakListener();
                    OnAnyListenersChanged();
                }
            }
        }

        void ConnectPeakListener()
        {
            var mp = ResolveMediaPlayer();
            // Null when either the player or its peaks are missing, so losing the player clears
            // the registration.
            var newPeaks = mp != null && mp.AudioPeaks != null ? mp.AudioPeaks : null;
            // An unchanged peaks object keeps the current registration, which makes the call from
            // OnObjectIndiciesChanged cheap.
            if (newPeaks == _connectedPeaks)
                return;

            // Revokes the previous registration before storing the new object, so the manager
            // holds at most the latest one for this listener.
            DisconnectPeakListener();
            _connectedPeaks = newPeaks;

            if (_connectedPeaks != null)
            {
                ObvolioApp.Instance.AudioPeakBindingsManager.Register(_connectedPeaks, this);
            }
        }

        /// <summary>
        /// Revokes by listener rather than by peaks object, so it can be called whether or not
        /// anything is registered.
        /// </summary>
        void DisconnectPeakListener()
        {
            ObvolioApp.Instance.AudioPeakBindingsManager.Revoke(this);
            _connectedPeaks = null;
        }

        /// <summary>
        /// Passes each peak value straight to every registered audio level listener, in
        /// registration order.
        /// </summary>
        void IAudioPeakBindingListener.OnAudioPeakChanged(float value)
        {
            for (int i = 0; i < _audioPeakListeners.Count; i++)
            {
                _audioPeakListeners[i].OnInvokeBinding(value);
            }
        }

        #endregion
    }
}
