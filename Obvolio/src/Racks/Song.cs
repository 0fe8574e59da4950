/*
 * Represents one song: a rack that also owns a metronome, an optional MIDI clock, a transport
 * manager, onscreen keyboard state and show notes. The constructor registers the metronome and
 * MIDI clock with the transport manager, and rack objects that expose a transport are registered
 * or revoked as they are added or removed. The start, stop, activate and open overrides connect
 * and disconnect these parts in a fixed order around the base rack's lifecycle.
 */
using Obvolio.ShowNotes;

using Obvolio.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    /// <summary>
    /// Represents a song within a setlist
    /// </summary>
    public class Song : RackBase
    {
        #region Constructors and Destructors

        public Song()
        {
            // Create transport manager
            _transportManager = new TransportManager(this);
            // Registrations are bracketed by StartUpdate and EndUpdate so the manager sees them as
            // one batch.
            _transportManager.StartUpdate();

            // Create metronome and register
            _metronome = new Metronome(this);
            _transportManager.Register(_metronome);
            // The metronome is the master when nothing else has been chosen.
            _transportManager.DefaultMasterObject = _metronome;

            // Create midi clock and register
            if (Edition.Has(Feature.MidiClockSync))
            {
                _midiClock = new MidiClock(this);
                _transportManager.Register(_midiClock);
            }

            _transportManager.EndUpdate();

            // Create the onscreen keyboard
            _onscreenKeyboardState = new OnscreenKeyboardState(this);
            _showNotes = new ShowNotesManager(this);
            // Show notes share the song's undo manager, so their edits go onto the same undo
            // history.
            _showNotes.UndoManager = this.UndoManager;

            SortOrder = 0;
        }
        #endregion

        /// <summary>
        /// Adds the metronome, the keyboard state and each show note to the rack's stateful
        /// objects.
        /// </summary>
        internal override IEnumerable<IObjectWithState> GetOtherObjectsWithState()
        {
            yield return _metronome;
            yield return _onscreenKeyboardState;
            foreach (var i in _showNotes)
                yield return i;
        }

        /// <summary>
        /// The song transport manager
        /// </summary>
        public TransportManager TransportManager
        {
            get { return _transportManager; }
        }

        /// <summary>
        /// The song's metrnonome
        /// </summary>
        [JsonAttribute("metronome", KeepInstance = true)]
        public Metronome Metronome
        {
            get { return _metronome; }
            // The instance made in the constructor is kept; JSON fills it in place and nothing may
            // replace it.
            set { throw new InvalidOperationException(); }
        }

        public MidiClock MidiClock
        {
            get { return _midiClock; }
        }

        /// <summary>
        /// Lists the metronome first, then the MIDI clock if present, then each rack object that
        /// has a transport.
        /// </summary>
        public IEnumerable<IObjectWithTransport> AvailableTransports
        {
            get
            {
                yield return _metronome;
                if (_midiClock != null)
                    yield return _midiClock;
                foreach (var i in Objects.OfType<IObjectWithTransport>())
                    yield return i;
            }
        }

        public OnscreenKeyboardState OnscreenKeyboardState
        {
            get { return _onscreenKeyboardState; }
        }

        #region RackBase overrides
        internal override void OnObjectAdded(int pos, RoutableObject obj)
        {
            // Register as an object with transport
            var t = obj as IObjectWithTransport;
            if (t != null)
            {
                // Registered before the base call runs.
                _transportManager.Register(t);
            }
            base.OnObjectAdded(pos, obj);
        }

        internal override void OnObjectRemoving(int pos, RoutableObject obj)
        {
            base.OnObjectRemoving(pos, obj);
        }

        internal override void OnObjectRemoved(int pos, RoutableObject obj)
        {
            base.OnObjectRemoved(pos, obj);

            // Deregister from transport manager
            var t = obj as IObjectWithTransport;
            if (t != null)
            {
                // Revoked only after the base removal has finished.
                _transportManager.Revoke(t);
            }

            // Clear the primary view if it was deleted
            if (PrimaryView == obj)
            {
                PrimaryView = null;
                _primaryViewName = null;
            }
        }

        public override void OnWillRevert()
        {
            // Show notes are cleared before the base revert reloads state.
            this.ShowNotes.Clear();
            base.OnWillRevert();
        }

        #endregion

        internal override void OnWillStart()
        {
            base.OnWillStart();
        }

        internal override void OnDidStart()
        {
            base.OnDidStart();

            // Connect the transport manager
            _transportManager.ConnectEnvironment();

            // Connect the metronome
            _metronome.ConnectEnvironment();

            // Connect the midi clock
            if (_midiClock != null)
                _midiClock.ConnectEnvironment();
        }

        internal override void OnWillStop()
        {
            base.OnWillStop();

            // Stops playback on the environment's master transport, if there is one, before the
            // song stops.
            if (Environment!=null && Environment.MasterTransport!=null)
                Environment.MasterTransport.StopPlay();
        }

        internal override void OnDidStop()
        {
            base.OnDidStop();

            // Disconnect the midi clock
            if (_midiClock != null)
                _midiClock.DisconnectEnvironment();

            // Disconnect from metronome
            _metronome.DisconnectEnvironment();

            // Disconnect the transport manager
            _transportManager.DisconnectEnvironment();
        }



        /// <summary>
        /// A 1-based position of the current state, e.g. the third state gives "3"; "-" when no
        /// state is current.
        /// </summary>
        public string SongPartNumber
        {
            get
            {
                if (CurrentState == null)
                    return "-";
                else
                    return (States.IndexOf(CurrentState) + 1).ToString();
            }
        }

        public string SongPartCount
        {
            get
            {
                return States.Count.ToString();
            }
        }

        public bool IsCurrent
        {
            get { return _isCurrent; }
        }

        bool _isCurrent;

        public override void OnWillActivate()
        {
            // Marked current before racks and the base class are activated.
            _isCurrent = true;

            // Make sure rack has correct form set as primary
            foreach (var i in Objects.OfType<RackHost>())
                i.MakePrimary(true);

            _showNotes.StartMonitorVariables();

            base.OnWillActivate();
        }

        public override void OnDidActivate()
        {
            base.OnDidActivate();

            // Activate the primary view
            if (_primaryViewName != null)
            {
                // Resolves the stored primary view name to a plugin and reopens its editor when it
                // was open and docked.
                PrimaryView = FindObjectByQualifiedName(RoutableObjectKind.Plugin, _primaryViewName) as Plugin;

                if (PrimaryView != null && PrimaryView.GuiEditorOpen && PrimaryView.GuiEditorDocked)
                {
                    ObvolioApp.Instance.OpenPluginEditor(PrimaryView, false, true, true);
                }
            }
        }

        public override void OnWillDeactivate()
        {
            if (RouteManager != null)
            {
                // Wait until the midi input has completed processing all incoming events
                ObvolioApp.Instance.Environment.MidiInjector.WaitUntilClear();

                // Send stop events to all tracked GUIs
                FireStopEvents();

                // Wait again until the midi input is clear
                ObvolioApp.Instance.Environment.MidiInjector.WaitUntilClear();
            }

            // Make sure racks are deactivated
            foreach (var i in Objects.OfType<RackHost>())
            {
                i.MakePrimary(false);
            }

            _showNotes.StopMonitorVariables();

            base.OnWillDeactivate();
        }

        public override void OnDidDeactivate()
        {
            _isCurrent = false;

            base.OnDidDeactivate();
        }

        // Collect filenames of linked racks in this object and all directly or indirectly linked racks
        private static void GetNestedRacks(RackBase rack, List<string> files)
        {
            if (rack == null)
                return;

            // Walks linked racks depth first; the list doubles as a visited set, so each file is
            // added once and a chain of links that loops back stops at a file already listed.
            foreach (var i in rack.LinkedRackHosts)
            {
                if (!files.Contains(i.RackFile))
                {
                    files.Add(i.RackFile);
                    GetNestedRacks(i.Rack, files);
                }
            }
        }




        protected override void OnDidOpen()
        {
            base.OnDidOpen();

            // Load any linked racks
            var files = new List<string>();
            GetNestedRacks(this, files);

            // Inserts only linked racks not already hosted, then clears undo history and the
            // modified flag so loading does not count as an edit.
            foreach (var i in files.Where(x => FindRackHost(x) == null))
            {
                InsertRack(i);
            }

            // Discard any undo changes
            this.UndoManager.Clear();

            // Clear modified flag
            ClearModified();
        }

        /// <summary>
        /// Prevent transports syncing to master until loading is complete
        /// </summary>
        protected override void OnLoading()
        {
            base.OnLoading();
            // Holds transports back from syncing to the master until OnLoaded clears the flag.
            _transportManager.Loading = true;
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();
            _transportManager.Loading = false;
        }


        public void SaveLinkedRacks()
        {
            // Save any loaded racks
            foreach (var i in Objects.OfType<RackHost>().Where(x => x.Rack != null))
            {
                i.Rack.AutoSave();
            }
        }

        public override void OnWillSave(string fileName)
        {
            base.OnWillSave(fileName);

            _showNotes.OnWillSave(fileName);
        }

        public override void OnDidLoad(string fileName)
        {
            base.OnDidLoad(fileName);

            _showNotes.OnDidLoad(fileName);
        }

        public ShowNotesManager ShowNotes
        {
            get { return _showNotes; }
        }

		#region Localisation events

		public static Action LearnTranspose;

		#endregion

		public override void ResetAll()
        {
            ((IObjectWithTransport)Metronome).GetTransport().StopPlay();
            base.ResetAll();
        }

        [JsonAttribute("primaryView")]
        string PrimaryViewName
        {
            // Returns the live view's name when resolved, otherwise the stored name; the setter
            // only stores the name, which OnDidActivate resolves.
            get { return PrimaryView == null ? _primaryViewName : PrimaryView.QualifiedName; }
            set { _primaryViewName=value; }
        }

        string _primaryViewName;

        /// <summary>
        /// The optional primary plugin for this song 
        /// </summary>
        public Plugin PrimaryView { get; set; }


		[JsonAttribute("onscreenKeyboardState", KeepInstance = true)]
        OnscreenKeyboardState _onscreenKeyboardState;

        private Metronome _metronome;
        private MidiClock _midiClock;
        private TransportManager _transportManager;

        [JsonAttribute("showNotes", KeepInstance = true)]
        private ShowNotesManager _showNotes;
    }
}
