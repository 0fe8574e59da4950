/*
 * Mirrors the app's current set list to a client and lets the client load songs from it. On open,
 * the handler subscribes to the app-level set-list and name events and attaches to the current set
 * list's entry, order, current-song and preload events. Each of those is forwarded as a named
 * event whose payload is built by RenderSetList or RenderSetListEntry. When the app switches set
 * lists, the handler detaches from the old list, attaches to the new one and sends the whole new
 * list. The load routes act on whatever set list is current at request time and do nothing when
 * there is none.
 */
using System;
using System.Linq;
using Obvolio.Racks;
using Ease;
using Obvolio.SetLists;

namespace Obvolio.Network
{
	public class SetListEndPointHandler : EndPointHandler
	{
        /// <summary>
        /// The app events are subscribed before attaching to the current set list, so a set-list
        /// switch is never missed once the handler is open.
        /// </summary>
        public override void OnOpen()
        {
            ObvolioApp.Instance.SetListChanged += HandleSetListChanged;
            ObvolioApp.Instance.SetListNameChanged += HandleSetListNameChanged;
            ConnectSetList(ObvolioApp.Instance.SetList);
            base.OnOpen();
        }

        /// <summary>
        /// Detaches from the set list first and then from the app events, which reverses the order
        /// used in OnOpen.
        /// </summary>
        public override void OnClose()
        {
            DisconnectSetList();
            ObvolioApp.Instance.SetListChanged -= HandleSetListChanged;
            ObvolioApp.Instance.SetListNameChanged -= HandleSetListNameChanged;
            base.OnClose();
        }

		/// <summary>
		/// Always detaches from any previous list first, so repeated calls never leave a list with
		/// duplicate handlers.
		/// </summary>
		private void ConnectSetList(SetList SetList)
        {
            DisconnectSetList();

            _connectedSetList = SetList;

            // A null set list leaves the handler attached to nothing; only the app-level events
            // stay subscribed.
            if (_connectedSetList != null)
            {
                _connectedSetList.EntryAdded += HandleEntryAdded;
                _connectedSetList.EntryRemoved += HandleEntryRemoved;
                _connectedSetList.EntryMoved += HandleEntryMoved;
                _connectedSetList.EntryChanged += HandleEntryChanged;
                _connectedSetList.EntryOrderChanged += HandleEntryOrderChanged;
                _connectedSetList.CurrentSongChanged += HandleCurrentSongChanged;
                _connectedSetList.CurrentSongPartChanged += HandleCurrentSongPartChanged;
                _connectedSetList.PreloadChanged += HandlePreloadChanged;
            }
        }

        private void DisconnectSetList()
        {
            if (_connectedSetList != null)
            {
                _connectedSetList.EntryAdded -= HandleEntryAdded;
                _connectedSetList.EntryRemoved -= HandleEntryRemoved;
                _connectedSetList.EntryMoved -= HandleEntryMoved;
                _connectedSetList.EntryChanged -= HandleEntryChanged;
                _connectedSetList.EntryOrderChanged -= HandleEntryOrderChanged;
                _connectedSetList.CurrentSongChanged -= HandleCurrentSongChanged;
                _connectedSetList.CurrentSongPartChanged -= HandleCurrentSongPartChanged;
                _connectedSetList.PreloadChanged -= HandlePreloadChanged;
            }
            _connectedSetList = null;
        }

        /// <summary>
        /// The argument is ignored: the handler re-reads the app's current set list and sends its
        /// full rendering, which is null when there is none.
        /// </summary>
        void HandleSetListChanged(SetList SetList)
        {
            DisconnectSetList();
            ConnectSetList(ObvolioApp.Instance.SetList);
            FireEvent("setListChanged", RenderSetList(_connectedSetList));
        }

        void HandleSetListNameChanged()
        {
            // The name is read through a null check, so with no set list attached the client
            // receives a null name.
            FireEvent("nameChanged", new
            {
                name = _connectedSetList?.DisplayName,
            });
        }

        void HandleEntryAdded(int index, SetListEntry entry)
		{
            FireEvent("itemAdded", new
            {
                index = index,
                item = RenderSetListEntry(entry),
            });
        }

        void HandleEntryRemoved(int index, SetListEntry entry)
        {
            // Only the index is sent, since the client already holds the removed item.
            FireEvent("itemRemoved", new
            {
                index = index,
            });
        }

        void HandleEntryMoved(int from, int to)
        {
            FireEvent("itemMoved", new
            {
                from = from,
                to = to,
            });
        }

        void HandleEntryChanged(int index, SetListEntry entry)
        {
            FireEvent("itemChanged", new
            {
                index = index,
                item = RenderSetListEntry(entry),
            });
        }

        /// <summary>
        /// A reorder resends every entry along with the current song's position instead of
        /// describing individual moves.
        /// </summary>
        void HandleEntryOrderChanged()
        {
            FireEvent("itemsReload", new { 
                currentIndex = _connectedSetList.Entries.IndexOf(_connectedSetList.CurrentSong),
                items = _connectedSetList.Entries.Select(x => RenderSetListEntry(x)) });
        }

        /// <summary>
        /// The event's index and entry arguments are not used; the position is recomputed from the
        /// set list's CurrentSong.
        /// </summary>
        void HandleCurrentSongChanged(int index, SetListEntry entry)
        {
            FireEvent("currentSongChanged", new
            {
                index = _connectedSetList.Entries.IndexOf(_connectedSetList.CurrentSong),
            });
        }

        /// <summary>
        /// Parts come from the app's current song, not from the set list. With no song loaded the
        /// event reports index -1 and count 0.
        /// </summary>
        void HandleCurrentSongPartChanged()
        {
            var song = ObvolioApp.Instance.Song;
            if (song == null)
            {
                FireEvent("currentSongPartChanged", new
                {
                    index = -1,
                    count = 0
                });
            }
            else
            {
                FireEvent("currentSongPartChanged", new
                {
                    index = song.States.IndexOf(song.CurrentState),
                    count = song.States.Count
                });
            }
        }

        /// <summary>
        /// Songs and breaks render with different fields, and color is sent as its integer value.
        /// Any other entry type renders as null.
        /// </summary>
        object RenderSetListEntry(SetListEntry entry)
        {
            if (entry is SetListSong song)
                return new
                {
                    type = "song",
                    name = song.Name,
                    color = (int)song.Color,
                    program = song.ProgramNumber
                };
            if (entry is SetListBreak sbreak)
                return new
                {
                    type = "break",
                    title = sbreak.Title,
                    color = (int)sbreak.Color,
                };
            return null;
        }

        object RenderSetList(SetList setList)
        {
            if (setList == null)
                return null;

            // The items come from a deferred LINQ Select, so entries are rendered when the payload
            // is enumerated, not when this object is created.
            return new
            {
                name = setList.DisplayName,
                preload = setList.Preload,
                currentIndex = setList.Entries.IndexOf(setList.CurrentSong),
                items = setList.Entries.Select(x => RenderSetListEntry(x))
            };
        }

        void HandlePreloadChanged()
        {
            FireEvent("preLoadedChanged", new
            {
                preload = _connectedSetList.Preload,
            });
        }

        private SetList _connectedSetList;

        [HttpGet, HttpRoute("/")]
        private object Get()
        {
            return RenderSetList(ObvolioApp.Instance.SetList);
        }

        /// <summary>
        /// The index addresses all entries, breaks included. An index pointing at a break passes
        /// the range check but loads nothing.
        /// </summary>
        [HttpPost, HttpRoute("/loadSongByIndex")]
        private void LoadSongByIndex(int index, bool delayed = false)
        {
            var setList = ObvolioApp.Instance.SetList;
            if (setList == null)
                return;

            // Any index outside the entry list fails with HTTP 400. For example, with 5 entries
            // only 0 through 4 are accepted.
            if (index < 0 || index >= setList.Entries.Count)
                throw new HttpException(400, $"Bad Request: Index {index} out of range (should be 0 to {setList.Entries.Count})");

            var song = setList.Entries[index] as SetListSong;
            if (song != null)
            {
                // The delayed flag selects between the default delay mode and forcing the delay
                // off. The same mapping is used by every load route here.
                setList.LoadSongInteractive(SwitchSongReason.MIDI, song, delayed ? DelayLoadMode.Default : DelayLoadMode.ForceOff, "(first)");
            }
        }

        [HttpPost, HttpRoute("/loadSongByProgram")]
        private void LoadSongByProgram(int pr, bool delayed = false)
        {
            var setList = ObvolioApp.Instance.SetList;
            if (setList == null)
                return;

            // A program number that matches no song fails with HTTP 400 instead of being ignored.
            var song = setList.FindSongByProgramNumber(pr);
            if (song == null)
                throw new HttpException(400, $"Bad Request: Song with program number {pr} not found");

            setList.LoadSongInteractive(SwitchSongReason.MIDI, song, delayed ? DelayLoadMode.Default : DelayLoadMode.ForceOff, "(first)");
        }

        [HttpPost, HttpRoute("/loadFirstSong")]
        private void LoadFirstSong(bool delayed = false)
        {
            var setList = ObvolioApp.Instance.SetList;
            if (setList == null)
                return;

            setList.LoadFirstSong(SwitchSongReason.MIDI, delayed ? DelayLoadMode.Default : DelayLoadMode.ForceOff);
        }

        [HttpPost, HttpRoute("/loadLastSong")]
        private void LoadLastSong(bool delayed = false)
        {
            var setList = ObvolioApp.Instance.SetList;
            if (setList == null)
                return;

            setList.LoadLastSong(SwitchSongReason.MIDI, delayed ? DelayLoadMode.Default : DelayLoadMode.ForceOff);
        }

        [HttpPost, HttpRoute("/loadNextSong")]
        private void LoadNextSong(int direction = 1, bool delayed = false, bool wrap = false)
        {
            var setList = ObvolioApp.Instance.SetList;
            if (setList == null)
                return;

            setList.LoadNextSong(SwitchSongReason.MIDI, direction, delayed ? DelayLoadMode.Default : DelayLoadMode.ForceOff, wrap, "(first)");
        }

        [HttpGet, HttpRoute("/currentSong")]
        private object getCurrentSong()
        {
            var setList = ObvolioApp.Instance.SetList;
            // With no set list or no current song, the reply has index -1 and a null song.
            // Otherwise the rendered entry is returned under the key item.
            if (setList == null || setList.CurrentSong == null)
            {
                return new
                {
                    index = -1,
                    song = (object)null
                };
            }
            else
            {
                return new
                {
                    index = setList.Entries.IndexOf(setList.CurrentSong),
                    item = RenderSetListEntry(setList.CurrentSong)
                };
            }
        }
    }
}
