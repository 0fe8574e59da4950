/*
 * Publishes the current song's show notes to a client, with variable tokens in each note's text
 * resolved. SetSong moves the collection events from the old song's notes to the new one's and
 * keeps one ShowNoteWatcher for each note whose text contains variables. When a watched note's
 * resolved text changes, the watcher calls back into OnVariablesChanged, which sends an
 * itemChanged event. For a REST request, the song is attached without listening in OnPreRest and
 * cleared in OnPostRest, so Get can render notes without leaving subscriptions behind.
 */
using Obvolio.Racks;
using Obvolio.ShowNotes;
using Ease;
using System;
using System.Collections.Generic;
using System.Linq;
using Topten.GuiKit;

namespace Obvolio.Network
{
    class ShowNotesEndPointHandler : EndPointHandler
    {
        public ShowNotesEndPointHandler()
        {
            _vr = ObvolioApp.Instance.Environment.VariableResolver;
        }

        /// <summary>
        /// Event handlers and watchers exist only while _listening is true. With listen false, the
        /// song's notes are stored for rendering but no events are hooked.
        /// </summary>
        private void SetSong(Song song, bool listen)
        {
            if (_showNotes != null && _listening)
            {
                _showNotes.ShowNoteAdded -= HandleShowNoteAdded;
                _showNotes.ShowNoteChanged -= HandleShowNoteChanged;
                _showNotes.ShowNoteRemoved -= HandleShowNoteRemoved;
                _showNotes.ShowNoteMoved -= HandleShowNoteMoved;

                // Every note's watcher is released before switching, so no monitoring outlives the
                // song it came from.
                foreach (var i in _showNotes)
                {
                    UnWatchShowNote(i);
                }
            }

            _song = song;
            _showNotes = song?.ShowNotes;
            _listening = listen;

            if (_showNotes != null && _listening)
            {
                _showNotes.ShowNoteAdded += HandleShowNoteAdded;
                _showNotes.ShowNoteChanged += HandleShowNoteChanged;
                _showNotes.ShowNoteRemoved += HandleShowNoteRemoved;
                _showNotes.ShowNoteMoved += HandleShowNoteMoved;

                foreach (var i in _showNotes)
                {
                    WatchShowNote(i);
                }
            }
        }

        /// <summary>
        /// Hooks up a watcher for the resolved value of a show note, firing events
        /// when the resolved text changes
        /// </summary>
        private void WatchShowNote(ShowNote note)
        {
            // Check if the note's text contains any variables
            var tokens = _vr.TokenizeString(note.Text);            
            // Notes without variables get no watcher, which keeps _watchers limited to notes whose
            // text can change by itself.
            if (!VariableResolver.DoesContainVariables(tokens))
                return;

            // Setup watcher
            var watcher = new ShowNoteWatcher(this, note, tokens);
            // Dictionary.Add throws on a note that is already watched, which is why the change
            // handler unwatches a note before watching it again.
            _watchers.Add(note, watcher);
        }

        private void UnWatchShowNote(ShowNote note)
        {
            // Check if watching this note
            if (!_watchers.TryGetValue(note, out ShowNoteWatcher existing))
                return;

            // Unwatch
            existing.Dispose();
            _watchers.Remove(note);
        }

        void HandleShowNoteMoved(int from, int to)
        {
            FireEvent("itemMoved", new
            {
                from = from,
                to = to,
            });
        }

        void HandleShowNoteRemoved(int index, ShowNote showNote)
        {
            // The watcher is released before the event is sent, so a removed note stops producing
            // variable updates.
            UnWatchShowNote(showNote);
            FireEvent("itemRemoved", new
            {
                index = index,
            });
        }

        void HandleShowNoteChanged(int index, ShowNote showNote, bool wasHidden)
        {
            // Re-watching after an edit re-tokenizes the new text. A note that no longer contains
            // variables simply ends up unwatched.
            UnWatchShowNote(showNote);
            WatchShowNote(showNote);
            FireEvent("itemChanged", new
            {
                index = index,
                item = RenderShowNote(showNote),
            });
        }

        void HandleShowNoteAdded(int index, ShowNote showNote)
        {
            WatchShowNote(showNote);
            FireEvent("itemAdded", new
            {
                index = index,
                item = RenderShowNote(showNote),
            });
        }


        /// <summary>
        /// The note's index is looked up at the time of the change, because the note may have
        /// moved. If it is gone, or no song is attached, nothing is sent.
        /// </summary>
        void OnVariablesChanged(ShowNote note)
        {
            if (_showNotes == null)
                return;
            var index = _showNotes.IndexOf(note);
            if (index < 0)
                return;
            FireEvent("itemChanged", new
            {
                index = index,
                item = RenderShowNote(note),
            });
        }

        public override void OnOpen()
        {
            ObvolioApp.Instance.SongChanged += HandleSongChanged;
            SetSong(ObvolioApp.Instance.Song, true);
            base.OnOpen();
        }

        public override void OnClose()
        {
            SetSong(null, false);
            ObvolioApp.Instance.SongChanged -= HandleSongChanged;
            base.OnClose();
        }

        /// <summary>
        /// Rebinds with listening on and sends the full list, which has null items when the new
        /// song is null.
        /// </summary>
        void HandleSongChanged(Song obj)
        {
            SetSong(ObvolioApp.Instance.Song, true);
            FireEvent("itemsReload", RenderShowNotes());
        }

        /// <summary>
        /// Binds the current song only for the length of a REST call, so that Get and
        /// RenderShowNotes have notes to read.
        /// </summary>
        protected override void OnPreRest()
        {
            SetSong(ObvolioApp.Instance.Song, false);
        }

        protected override void OnPostRest()
        {
            SetSong(null, false);
        }

        // Watches the resolved value of a show note
        class ShowNoteWatcher : IDisposable
        {
            /// <summary>
            /// Monitoring starts before the initial resolution is stored, so a change between the
            /// two calls still triggers OnChange and a fresh comparison.
            /// </summary>
            public ShowNoteWatcher(ShowNotesEndPointHandler owner, ShowNote note, object tokens)
            {
                _owner = owner;
                _note = note;
                _tokens = tokens;
                _vr = ObvolioApp.Instance.Environment.VariableResolver;                
                _vr.StartMonitoring(_tokens, OnChange);
                _resolved = _vr.ResolveTokenizedString(_tokens);
                // Notifications to the owner go through a CoalescedUpdate constructed with 0.25,
                // rather than calling OnVariablesChanged directly from each change.
                _coalescedUpdate = new CoalescedUpdate(() => _owner.OnVariablesChanged(_note), 0.25);
            }

            // Called whenever any variables used in the tokens has changed
            void OnChange()
            {
                // A variable change that leaves the resolved text the same sends nothing.
                var newResolved = _vr.ResolveTokenizedString(_tokens);
                if (_resolved != newResolved)
                {
                    _resolved = newResolved;
                    _coalescedUpdate.Invoke();
                }
            }

            public string Resolved => _resolved;

            // Stop monitoring
            public void Dispose()
            {
                // Stops monitoring these tokens, passing null for the callback.
                _vr.StopMonitoring(_tokens, null);
            }

            ShowNotesEndPointHandler _owner;
            ShowNote _note;
            object _tokens;
            VariableResolver _vr;
            string _resolved;
            CoalescedUpdate _coalescedUpdate;
        }

        Song _song;
        ShowNotesManager _showNotes;
        bool _listening;
        VariableResolver _vr;
        /// <summary>
        /// Keyed by note instance, and holding only notes whose text contains variables.
        /// </summary>
        Dictionary<ShowNote, ShowNoteWatcher> _watchers = new Dictionary<ShowNote, ShowNoteWatcher>();

        [HttpGet, HttpRoute("/")]
        private object Get()
        {
            return RenderShowNotes();
        }

        /// <summary>
        /// With no notes bound, the reply still has an items key, set to null. Otherwise items is a
        /// fully built array.
        /// </summary>
        public object RenderShowNotes()
        {
            if (_showNotes == null)
            {
                return new
                {
                    items = (object)null,
                };
            }
            else
            {
                return new
                {
                    items = _showNotes.Select(x => RenderShowNote(x)).ToArray(),
                };
            }
        }

        public object RenderShowNote(ShowNote note)
        {
            // Resolve any tokens
            string resolved = _vr.Resolve(note.Text);
            // Watched notes show their last resolved text; all other notes are resolved here.
            if (_watchers.TryGetValue(note, out ShowNoteWatcher watcher))
                resolved = watcher.Resolved;

            // The alignment is sent as the enum member name in lower case, and colors are sent as
            // integers.
            var imgSize = ImageHandler.SizeOfImage(note.ImageFile);
            return new
            {
                backgroundColor = (int)note.BackgroundColor,
                bold = note.Bold,
                fixedPitch = note.FixedPitch,
                fontSize = note.FontSize,
                hidden = note.Hidden,
                imageUrl = ImageHandler.UrlForImage(note.ImageFile),
                imageScale = note.ImageScale,
                imageWidth = imgSize.Width,
                imageHeight = imgSize.Height,
                text = resolved,
                align = note.TextAlignment.ToString().ToLowerInvariant(),
                textColor = (int)note.TextColor
            };
        }
    }
}
