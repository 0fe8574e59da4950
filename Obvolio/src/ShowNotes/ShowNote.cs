/*
 * Models show notes (text, image, colours and formatting) that are persisted as JSON and can
 * differ per rack state. ShowNote answers the callbacks of its StateManager, which saves, loads
 * and merges per-state snapshots of its hidden flag, text, image and colours. ShowNotesManager is
 * an observable list: it assigns unique IDs, sets each note's Owner and relays change events. It
 * also counts requests to expand variables in note text. All list changes and edits go through the
 * UndoManager as undo units, and RenderExternal writes a note as text directives. A note needs an
 * Owner before LoadState, RenderExternal or the RackBase property are used, because those
 * dereference it without a check.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Topten.GuiKit;
using Topten.JsonKit;
using System.Linq;
using Obvolio.Core;
using Obvolio.Utils;
using Obvolio.Racks;

namespace Obvolio.ShowNotes
{
    public class ShowNote : IObjectWithState, IStateManagerSite<ShowNote.SavedState>
    {
        public ShowNote()
        {
            ImageScale = 1;
            FontSize = 16;
            TextAlignment = ShowNoteAlignment.Center;
            // The StateManager gets Behaviour.Default and Behaviour.Implemented; per the constants
            // below, Colors is the only implemented behaviour missing from Default.
            _stateManager = new StateManager<SavedState>(this, Behaviour.Default, Behaviour.Implemented);
        }

        #region Saved Properties

        /// <summary>
        /// Assigned through ShowNotesManager.OnShowNoteAdding when the note is added, and formatted
        /// into the id property, e.g. 7 gives "shownote.7".
        /// </summary>
        [Json("uniqueID")]
        public int UniqueID;

        [Json("hidden")]
        public bool Hidden { get; set; }

        /// <summary>
        /// Serialized as a field, so JSON loading writes it without going through the Text setter
        /// and its tokenizing; UndoEdit re-runs StartStopMonitoring after parsing for that reason.
        /// </summary>
        [Json("text")]
        string _text;

        /// <summary>
        /// Filled only by OnWillSave and read only by OnDidLoad, to carry the image path relative
        /// to the saved file.
        /// </summary>
        [Json("imageFileRelative")]
        string _imageFileRelative;

        [Json("imageScale")]
        float _imageScale;

        [Json("backgroundColor")]
        public BasicColor BackgroundColor { get; set; }

        [Json("textColor")]
        public BasicColor TextColor { get; set; }

        [Json("alignment")]
        public ShowNoteAlignment TextAlignment { get; set; }

        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                // Re-tokenizes only on a real change, so assigning the same text leaves existing
                // monitoring untouched.
                if (_text != value)
                {
                    _text = value;
                    StartStopMonitoring();
                }
            }
        }

        /// <summary>
        /// Variables are substituted only while _tokenizedText is set, that is, while the owner
        /// monitors variables and the text contains any; otherwise the raw text comes back.
        /// </summary>
        public string ExpandedText
        {
            get
            {
                if (_tokenizedText == null)
                    return _text;
                return ObvolioApp.Instance.Environment.VariableResolver.ResolveTokenizedString(_tokenizedText, null);
            }
        }



        public object UIState { get; set; }

        /// <summary>
        /// Disposes the UI object when it is IDisposable before dropping the reference.
        /// </summary>
        public void DiscardUIState()
        {
            (UIState as IDisposable)?.Dispose();
            UIState = null;
        }

        #endregion

        #region Persistable Properties

        [Json("fontSize")]
        public float FontSize { get; set; }

        [Json("bold")]
        public bool Bold { get; set; }

        [Json("fixedPitch")]
        public bool FixedPitch { get; set; }

        // Image

        [Json("imageFile")]
        public string ImageFile { get; set; }

        /// <summary>
        /// The setter fires a change on every assignment, even an unchanged value, and passes the
        /// current Hidden as wasHidden so listeners see no visibility change; while Owner is null,
        /// as in the constructor, nothing fires.
        /// </summary>
        public float ImageScale
        {
            get { return _imageScale; }
            set 
            {
                _imageScale = value;
                if (Owner != null)
                    Owner.FireNoteChanged(this, Hidden);
            }
        }

        /// <summary>
        /// Stores ImageFile as a path relative to the file about to be written, so the document can
        /// be moved together with its images.
        /// </summary>
        public void OnWillSave(string filename)
        {
            _imageFileRelative = RelativePath.FindToFile(filename, ImageFile);
        }

        /// <summary>
        /// ImageFile is replaced only when the resolved path exists; otherwise it keeps the value
        /// read from JSON.
        /// </summary>
        public void OnDidLoad(string filename)
        {
            string path = RelativePath.ResolveFromFile(filename, _imageFileRelative);
            if (System.IO.File.Exists(path))
            {
                ImageFile = path;
            }
        }


        #region ObjectWithState

        [Json("stateManager", KeepInstance = true)]
        StateManager<SavedState> _stateManager;

        string IStateManagerSite<SavedState>.ObjectKindName
        {
            get
            {
                return "ShowNote";
            }
        }

        /// <summary>
        /// Captures hidden, text, image and both colours whatever the behaviours; alignment, font,
        /// pitch and image scale are shared by all states.
        /// </summary>
        SavedState IStateManagerSite<SavedState>.SaveState(StateBehaviourSet behaviours)
        {
            var state = new SavedState();
            state.Hidden = Hidden;
            state.Text = Text;
            state.ImageFile = ImageFile;
            state.TextColor = TextColor;
            state.BackgroundColor = BackgroundColor;
            return state;
        }

        SavedState IStateManagerSite<SavedState>.CreateMissingState()
        {
            // A state with no saved entry yields a hidden note, with its saved behaviour set to
            // Hidden.
            return new SavedState() { SavedBehaviour = Behaviour.Hidden, Hidden = true };
        }

        void IStateManagerSite<SavedState>.LoadState(SavedState state, StateBehaviourSet behaviours)
        {
            // Read before anything is applied, so the event below can report a visibility change;
            // note that Owner must be set here.
            var wasHidden = Hidden;

            if (behaviours.Contains(Behaviour.Hidden))
                Hidden = state.Hidden;

            if (behaviours.Contains(Behaviour.Text))
                Text = state.Text;

            if (behaviours.Contains(Behaviour.Image))
                ImageFile = state.ImageFile;

            if (behaviours.Contains(Behaviour.Colors))
            {
                BackgroundColor = state.BackgroundColor;
                TextColor = state.TextColor;
            }

            Owner.FireNoteChanged(this, wasHidden);
        }

        /// <summary>
        /// Copies from the external state only the fields whose behaviour is enabled; the rest keep
        /// their internal values.
        /// </summary>
        void IStateManagerSite<SavedState>.MergeStates(SavedState stateInternal, SavedState stateExternal, StateBehaviourSet behaviours)
        {
            if (behaviours.Contains(Behaviour.Colors))
            {
                stateInternal.BackgroundColor = stateExternal.BackgroundColor;
                stateInternal.TextColor = stateExternal.TextColor;
            }
            if (behaviours.Contains(Behaviour.Hidden))
                stateInternal.Hidden = stateExternal.Hidden;
            if (behaviours.Contains(Behaviour.Text))
                stateInternal.Text = stateExternal.Text;
            if (behaviours.Contains(Behaviour.Image))
                stateInternal.ImageFile = stateExternal.ImageFile;
        }

        /// <summary>
        /// Forwards the modified flag to the rack that owns the manager, tagged as coming from the
        /// show notes state manager.
        /// </summary>
        void IStateManagerSite<SavedState>.SetModified(bool notifyParentSong)
        {
            if (Owner != null)
                Owner.Owner.SetModified(notifyParentSong, ModifySource.ShowNotesStateManager);
        }

        /// <summary>
        /// Bit flags; Hidden, Text, Image and Colors are the per-state behaviours offered to the
        /// StateManager.
        /// </summary>
        public class Behaviour
        {
            public const int Hidden = 1 << 0;
            public const int Text = 1 << 1;
            public const int Image = 1 << 2;
            public const int Colors = 1 << 3;

            public const int Implemented = Hidden | Text | Image | Colors;
            public const int Default = Hidden | Text | Image;

            /// <summary>
            /// In this code ForeColor and BackColor are used only by RenderExternal and
            /// StateSettingsKey, so text and background colour can be grouped separately although
            /// Colors covers both.
            /// </summary>
            public const int ForeColor = 1 << 10;
            public const int BackColor = 1 << 11;
        }

        public class SavedState : StateBase
        {
            [Json("text")]
            public string Text;

            [Json("imageFile")]
            public string ImageFile;

            [Json("hidden")]
            public bool Hidden;

            [Json("backgroundColor")]
            public BasicColor BackgroundColor;

            [Json("textColor")]
            public BasicColor TextColor;
        }

        IEnumerable<StateBehaviour> IObjectWithState.GetSupportedBehaviours()
        {
            yield return new StateBehaviour(Behaviour.Text, Translation.T("Text"));
            yield return new StateBehaviour(Behaviour.Image, Translation.T("Image"));
            yield return new StateBehaviour(Behaviour.Colors, Translation.T("Colors"));
            yield return new StateBehaviour(Behaviour.Hidden, Translation.T("Hidden"));
        }

        /// <summary>
        /// Built from UniqueID, so it stays stable while the note keeps its ID.
        /// </summary>
        public string id
        {
            get
            {
                return String.Format("shownote.{0}", UniqueID);
            }
        }

        IStateManager IObjectWithState.StateManager
        {
            get
            {
                return _stateManager;
            }
        }

        string IObjectWithState.ObjectKindDisplayName
        {
            get
            {
                return Translation.T("Show Note");
            }
        }

        /// <summary>
        /// The rack is reached through the manager, so this needs an Owner.
        /// </summary>
        RackBase IObjectWithState.RackBase
        {
            get
            {
                return Owner.Owner;
            }
        }


        #endregion

        #endregion



        public ShowNotesManager Owner
        {
            get { return _owner; }
            // Set internally by the manager on add and remove. Re-evaluating monitoring here
            // starts tracking when the note joins a monitoring manager and stops it when Owner
            // becomes null; the UI state is disposed on detach.
            internal set
            {
                _owner = value;
                StartStopMonitoring();
                if (_owner == null)
                {
                    (UIState as IDisposable)?.Dispose();
                    UIState = null;
                }
            }
        }
        ShowNotesManager _owner;

        /// <summary>
        /// Non-null only while the owner monitors variables and the current text contains at least
        /// one variable.
        /// </summary>
        object _tokenizedText;

        /// <summary>
        /// Old tokens are always released first, so a text change or a detach never leaves a stale
        /// callback.
        /// </summary>
        public void StartStopMonitoring()
        {
            var r = ObvolioApp.Instance.Environment.VariableResolver;

            // Remove any old tokens
            if (_tokenizedText != null)
            {
                r.StopMonitoring(_tokenizedText, null);
                _tokenizedText = null;
            }

            // Only monitor variables while the owner asks for it
            if (Owner==null || !Owner.MonitorVariables)
                return;

            // Re-tokenize
            _tokenizedText = r.TokenizeString(Text);
            // Text without variables is not monitored, and ExpandedText then returns the raw text.
            if (!VariableResolver.DoesContainVariables(_tokenizedText))
            {
                _tokenizedText = null;
                return;
            }

            // Start monitoring 
            r.StartMonitoring(_tokenizedText, () =>
            {
                // Each change of a monitored variable raises the manager's text-changed event for
                // this note.
                Owner.FireNoteTextChanged(this);
            });
        }

        #region External rendering
        /// <summary>
        /// Tracks the format last written, so RenderExternal emits only differences; the caller
        /// shares one instance across consecutive notes. Alignment and font size start at the same
        /// defaults as a new ShowNote, so a note left at those values writes no format entry for
        /// them.
        /// </summary>
        public class WrittenNoteAttribs
        {
            public BasicColor TextColor;
            public BasicColor BackgroundColor;
            public ShowNoteAlignment TextAlignment;
            public bool Bold;
            public float FontSize;
            public bool FixedPitch;

            public WrittenNoteAttribs()
            {
                TextAlignment = ShowNoteAlignment.Center;
                FontSize = 16;
            }
        }

        /// <summary>
        /// Writes shared values first, then one block per group of states whose settings differ
        /// from the note's current ones.
        /// </summary>
        public void RenderExternal(System.IO.StreamWriter sw, WrittenNoteAttribs writtenAttribs)
        {
            sw.WriteLine("{note}");

            // Get states and group by saved setting
            Dictionary<State, SavedState> states = new Dictionary<State, SavedState>();
            // Rack states with no saved entry for this note are left out of grouping.
            foreach (var s in Owner.Owner.States)
            {
                var ss = (SavedState)_stateManager.GetState(s.id);
                if (ss != null)
                    states.Add(s, ss);
            }

            var allStates = states.Values.ToList();
            // Each section below clears its bit when the setting is uniform, i.e. its behaviour is
            // off or every saved state equals the current value, and writes that value once. Bits
            // left set mark settings that vary by state. With no saved states, All returns true,
            // so every setting counts as uniform.
            int beh = Behaviour.Hidden | Behaviour.Text | Behaviour.Image | Behaviour.ForeColor | Behaviour.BackColor;
            if (!_stateManager.GetBehaviour(Behaviour.Hidden) || allStates.All(x => x.Hidden == Hidden))
            {
                if (Hidden)
                    sw.WriteLine("{note-hidden}");
                beh &= ~Behaviour.Hidden;
            }
            if (!_stateManager.GetBehaviour(Behaviour.Image) || allStates.All(x => x.ImageFile == ImageFile))
            {
                if (!String.IsNullOrWhiteSpace(ImageFile))
                {
                    var path = RelativePath.FindToFile(Owner.Owner.FileName, ImageFile);
                    sw.WriteLine("{{note-image:{0}}}", path);
                }

                beh &= ~Behaviour.Image;
            }
            // A non-default scale is written only when the note or any state has an image to
            // scale.
            if (ImageScale != 1)
            {
                if (ImageFile != null || allStates.Any(x=>!String.IsNullOrEmpty(x.ImageFile)))
                    sw.WriteLine("{{note-imageScale:{0}}}", ImageScale);
            }


            // Text colour and background colour are tested separately, so one can be uniform while
            // the other varies.
            if (!_stateManager.GetBehaviour(Behaviour.Colors) || allStates.All(x => x.TextColor == TextColor))
            {
                // Written only when it differs from what was last written, and remembered for the
                // next comparison.
                if (TextColor != writtenAttribs.TextColor)
                {
                    sw.WriteLine("{{note-textColor:{0}}}", TextColor);
                    writtenAttribs.TextColor = TextColor;
                }

                beh &= ~Behaviour.ForeColor;
            }

            if (!_stateManager.GetBehaviour(Behaviour.Colors) || allStates.All(x => x.BackgroundColor == BackgroundColor))
            {
                if (BackgroundColor != writtenAttribs.BackgroundColor)
                {
                    sw.WriteLine("{{note-backColor:{0}}}", BackgroundColor);
                    writtenAttribs.BackgroundColor = BackgroundColor;
                }

                beh &= ~Behaviour.BackColor;
            }

            // Differences are joined by spaces; e.g. against the defaults, FontSize 20 and Bold
            // give "{note-format:20 Bold}". "R" writes the float so it reads back exactly.
            var fmt = new List<String>();
            if (TextAlignment != writtenAttribs.TextAlignment)
            {
                fmt.Add(TextAlignment.ToString());
                writtenAttribs.TextAlignment = TextAlignment;
            }
            if (FontSize != writtenAttribs.FontSize)
            {
                fmt.Add(FontSize.ToString("R"));
                writtenAttribs.FontSize = FontSize;
            }
            if (Bold != writtenAttribs.Bold)
            {
                fmt.Add(Bold ? "Bold" : "Normal");
                writtenAttribs.Bold = Bold;
            }
            if (FixedPitch != writtenAttribs.FixedPitch)
            {
                fmt.Add(FixedPitch ? "FixedPitch" : "VariablePitch");
                writtenAttribs.FixedPitch = FixedPitch;
            }
            if (fmt.Count > 0)
                sw.WriteLine("{{note-format:{0}}}", String.Join(" ", fmt.ToArray()));

            if (!_stateManager.GetBehaviour(Behaviour.Text) || allStates.All(x => x.Text == Text))
            {
                // The text block is framed by blank lines.
                if (!String.IsNullOrEmpty(Text))
                {
                    sw.WriteLine();
                    sw.WriteLine(Text);
                    sw.WriteLine();
                }
                beh &= ~Behaviour.Text;
            }

            // States with equal keys share one block. An empty key appears when no bits remain, or
            // when only Hidden remains and the state is visible; those states use the shared
            // content above and get no block.
            foreach (var g in states.GroupBy(x => StateSettingsKey(x.Value, beh)).Where(x => x.Key != ""))
            {
                // Group settings
                sw.WriteLine("{{note-states:{0}}}", String.Join(",", g.Select(x => x.Key.Name)));

                var gss = g.First().Value;
                // Matches the "hidden" key: a hidden group writes only the marker and skips its
                // other settings.
                if ((beh & Behaviour.Hidden)!=0 && gss.Hidden)
                {
                    sw.WriteLine("{note-hidden}");
                    sw.WriteLine();
                    continue;
                }

                if ((beh & Behaviour.Image) != 0 && !String.IsNullOrWhiteSpace(gss.ImageFile))
                {
                    var path = RelativePath.FindToFile(Owner.Owner.FileName, gss.ImageFile);
                    sw.WriteLine("{{note-image:{0}}}", path);
                }

                // Group colours also update writtenAttribs, so later groups and later notes
                // compare against the colour last written.
                if ((beh & Behaviour.ForeColor) != 0 && gss.TextColor != writtenAttribs.TextColor)
                {
                    sw.WriteLine("{{note-textColor:{0}}}", gss.TextColor);
                    writtenAttribs.TextColor = gss.TextColor;
                }

                if ((beh & Behaviour.BackColor) != 0 && gss.BackgroundColor != writtenAttribs.BackgroundColor)
                {
                    sw.WriteLine("{{note-backColor:{0}}}", gss.BackgroundColor);
                    writtenAttribs.BackgroundColor = gss.BackgroundColor;
                }

                if ((beh & Behaviour.Text) != 0 && !String.IsNullOrEmpty(gss.Text))
                {
                    sw.WriteLine();
                    sw.WriteLine(gss.Text);
                    sw.WriteLine();
                }
                sw.WriteLine();
            }
        }

        /// <summary>
        /// Builds a key from only the settings flagged in beh. A hidden state returns "hidden"
        /// whatever else is set. "\0" ends each field so adjacent values can't run together; e.g.
        /// Image|Text with no image and text "x" gives "img:\0text:x".
        /// </summary>
        string StateSettingsKey(SavedState ss, int beh)
        {
            var sb = new StringBuilder();
            if ((beh & Behaviour.Hidden) != 0)
            {
                if (ss.Hidden)
                    return "hidden";
            }
            if ((beh & Behaviour.Image) != 0)
            {
                sb.Append("img:");
                if (!String.IsNullOrEmpty(ss.ImageFile))
                    sb.Append(ss.ImageFile);
                sb.Append("\0");
            }
            if ((beh & Behaviour.ForeColor) != 0)
            {
                sb.Append("fore:");
                sb.Append(ss.TextColor.ToString());
                sb.Append("\0");
            }
            if ((beh & Behaviour.BackColor) != 0)
            {
                sb.Append("back:");
                sb.Append(ss.BackgroundColor.ToString());
                sb.Append("\0");
            }
            if ((beh & Behaviour.Text) != 0)
            {
                sb.Append("text:");
                sb.Append(ss.Text);
            }
            return sb.ToString();
        }
        #endregion
    }


    public class ShowNotesManager : ObservableList<ShowNote>
    {
        /// <summary>
        /// Nesting counter; monitoring is on while it is above zero.
        /// </summary>
        int _monitorVariables;

        public ShowNotesManager(RackBase owner)
        {
            Owner = owner;
            onItemAdding = OnShowNoteAdding;
            onItemAdded = OnShowNoteAdded;
            onItemRemoved = OnShowNoteRemoved;
            onItemMoved = OnShowNoteMoved;
        }

        public RackBase Owner { get; internal set; }

        public UndoManager<RackBase> UndoManager
        {
            get;
            set;
        }

        [Json("nextUniqueID")]
        public int nextUniqueID = 1;

        public bool MonitorVariables
        {
            get
            {
                return _monitorVariables > 0;
            }
        }

        /// <summary>
        /// Only the 0-to-1 step re-evaluates notes; e.g. Start, Start, Stop leaves the count at 1,
        /// so monitoring stays on.
        /// </summary>
        public void StartMonitorVariables()
        {
            _monitorVariables++;
            if (_monitorVariables == 1)
            {
                foreach (var n in this)
                {
                    n.StartStopMonitoring();
                }
            }
        }

        /// <summary>
        /// Each call should pair with an earlier Start; the 1-to-0 step makes every note release
        /// its tokens.
        /// </summary>
        public void StopMonitorVariables()
        {
            _monitorVariables--;
            if (_monitorVariables == 0)
            {
                foreach (var n in this)
                {
                    n.StartStopMonitoring();
                }
            }
        }

        public event Action<int, ShowNote> ShowNoteAdded;
        public event Action<int, ShowNote> ShowNoteRemoved;
        public event Action<int, int> ShowNoteMoved;
        public event Action<int, ShowNote, bool> ShowNoteChanged;
        public event Action<int, ShowNote> ShowNoteTextChanged;


        public void DiscardUIState()
        {
            foreach (var n in this)
                n.DiscardUIState();
        }

        /// <summary>
        /// Index among visible notes only; e.g. for [A hidden, B, C], C gives 1. A hidden note, or
        /// one not in the list, gives -1.
        /// </summary>
        public int FilteredIndexOf(ShowNote n)
        {
            if (n.Hidden)
                return -1;

            int UnfilteredCount = 0;
            foreach (var ln in this)
            {
                if (ln==n)
                    return UnfilteredCount;

                if (!ln.Hidden)
                    UnfilteredCount++;
            }

            return -1;
        }

        /// <summary>
        /// Runs before insertion; the note's ID, the counter and the IDs already in the list go to
        /// Unique.Check, the first two by ref.
        /// </summary>
        void OnShowNoteAdding(int pos, ShowNote item)
        {
            // Get a unique ID
            Unique.Check(ref item.UniqueID, ref nextUniqueID, this.Select(x => x.UniqueID));
        }

        void OnShowNoteAdded(int pos, ShowNote item)
        {
            // Setting Owner starts monitoring if the manager monitors variables; the event comes
            // afterwards, so handlers see an owned note.
            item.Owner = this;

            if (ShowNoteAdded!=null)
                ShowNoteAdded(pos, item);
        }

        void OnShowNoteRemoved(int pos, ShowNote item)
        {
            // The event is raised before detaching, so handlers still see the note's Owner.
            if (ShowNoteRemoved!=null)
                ShowNoteRemoved(pos, item);
            item.Owner = null;
        }

        void OnShowNoteMoved(int from, int to)
        {
            if (ShowNoteMoved!=null)
                ShowNoteMoved(from, to);
        }

        public void InsertShowNote(int pos, ShowNote ShowNote)
        {
            // A negative position appends at the end.
            if (pos < 0)
                pos = Count;
            // Insert, delete, move and edit all go through the UndoManager, so each one can be
            // undone.
            UndoManager.Do(null, new UndoInsert(this, pos, ShowNote));
        }

        public void DeleteShowNote(ShowNote ShowNote)
        {
            UndoManager.Do(null, new UndoDelete(this, IndexOf(ShowNote)));
        }

        public void MoveShowNote(int from, int to)
        {
            UndoManager.Do(null, new UndoMove(this, from, to));
        }

        /// <summary>
        /// The listener gets the note's current list index along with the visibility it had before
        /// the change.
        /// </summary>
        internal void FireNoteChanged(ShowNote note, bool wasHidden)
        {
            if (ShowNoteChanged!=null)
                ShowNoteChanged(IndexOf(note), note, wasHidden);
        }
        internal void FireNoteTextChanged(ShowNote note)
        {
            if (ShowNoteTextChanged != null)
                ShowNoteTextChanged(IndexOf(note), note);
        }

        public void EditShowNote(ShowNote note, Action applyEdits)
        {
            // applyEdits runs inside UndoEdit.Do, after the note's state has been captured as
            // JSON.
            UndoManager.Do(null, new UndoEdit(this, note, applyEdits));
        }

        internal void OnWillSave(string filename)
        {
            this.ForEach(x => x.OnWillSave(filename));
        }

        internal void OnDidLoad(string filename)
        {
            this.ForEach(x => x.OnDidLoad(filename));
        }
    }




    class UndoInsert : UndoUnit<RackBase>
    {
        ShowNotesManager _manager;
        int _position;
        ShowNote _assignment;

        public UndoInsert(ShowNotesManager manager, int position, ShowNote assignment)
        {
            Description = Translation.T("Insert Show Note");
            _manager = manager;
            _position = position;
            _assignment = assignment;
        }

        public override void Do(RackBase context)
        {
            _manager.Insert(_position, _assignment);
        }

        /// <summary>
        /// Removes at the stored position, which assumes the list is back in the shape it had right
        /// after Do.
        /// </summary>
        public override void Undo(RackBase context)
        {
            _manager.RemoveAt(_position);
        }
    }

    class UndoDelete : UndoUnit<RackBase>
    {
        ShowNotesManager _manager;
        int _position;
        ShowNote _assignment;

        public UndoDelete(ShowNotesManager manager, int position)
        {
            Description = Translation.T("Delete Show Note");
            _manager = manager;
            _position = position;
            // The note is captured at construction, so Undo re-inserts the same instance.
            _assignment = manager[_position];
        }

        public override void Do(RackBase context)
        {
            _manager.RemoveAt(_position);
        }

        public override void Undo(RackBase context)
        {
            _manager.Insert(_position, _assignment);
        }
    }

    class UndoMove : UndoUnit<RackBase>
    {
        ShowNotesManager _manager;
        int _from;
        int _to;

        public UndoMove(ShowNotesManager manager, int from, int to)
        {
            Description = Translation.T("Move Show Note");
            _manager = manager;

            _from = from;
            _to = to;
        }

        public override void Do(RackBase context)
        {
            _manager.Move(_from, _to);
        }

        public override void Undo(RackBase context)
        {
            // Reverses the move by swapping the indices.
            _manager.Move(_to, _from);
        }
    }

    /// <summary>
    /// A single toggling unit: each Do swaps the note's JSON with the stored snapshot.
    /// </summary>
    class UndoEdit : UndoUnit<RackBase>
    {
        ShowNotesManager _manager;
        ShowNote _note;
        string _oldState;
        bool _wasHidden;
        Action _pendingEdit;

        public UndoEdit(ShowNotesManager manager, ShowNote note, Action pendingEdit)
        {
            Description = Translation.T("Edit Show Note");
            _manager = manager;
            _note = note;
            _oldState = Json.Format(_note);
            _wasHidden = _note.Hidden;
            _pendingEdit = pendingEdit;
        }


        /// <summary>
        /// Trace: with the note at S0, the first Do stores S0 and applies the edit, giving S1. Undo
        /// stores S1 and parses S0 back. Redo stores S0 and parses S1.
        /// </summary>
        public override void Do(RackBase context)
        {
            var newState = Json.Format(_note);
            // Read before the change, so the event reports the visibility the note is leaving.
            bool currentHidden = _note.Hidden;

            if (_pendingEdit != null)
            {
                _pendingEdit();
                // Cleared, so every later Do restores a snapshot instead of repeating the edit.
                _pendingEdit = null;
            }
            else
            {
                Json.ParseInto(_oldState, _note);
                // The text is read into its field, past the Text setter: tokenize it again
                _note.StartStopMonitoring();
            }
            _oldState = newState;

            _manager.FireNoteChanged(_note, currentHidden);
        }

        public override void Undo(RackBase context)
        {
            // The swap in Do is symmetric, so undo and redo share it.
            Do(context);
        }
    }
}
