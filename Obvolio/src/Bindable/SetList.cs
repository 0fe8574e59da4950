/*
 * Exposes the application's current set list to the binding system as one bindable object. Control
 * targets load songs or move between songs and parts, and sources report the selected song's
 * index, scaled position, program number, name and the list title. The constructor hooks the
 * application's set-list and name events and rewires per-list event handlers each time the set
 * list is swapped. Every list event funnels into DetectAndFireChanges, which compares freshly
 * computed values against cached ones and fires a change only for the source points whose value
 * differs.
 */
using Topten.GuiKit;
using Obvolio.Core;
using Obvolio.SetLists;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obvolio.Bindable
{
    /// <summary>
    /// Implements both the binding class and its sole instance, so Class and CreateInstance hand
    /// back this object and state lives in this one object.
    /// </summary>
    public class SetList : IBindingClass, IBindableValue, IBindable, IBindableObjectValue, IBindableValueChangeSource, IBindableWithParameters
    {
        ObvolioApp _application;

        /// <summary>
        /// Member order is relied on: SetBindableValue treats even values as Delayed and odd values
        /// as Instant, so every Delayed/Instant pair must stay adjacent with the Delayed member at
        /// an even position, and inserting a member ahead of them shifts the parity.
        /// </summary>
        public enum ID
        {
            LoadSpecificSongDelayed,
            LoadSpecificSongInstant,
            LoadSongScaledDelayed,
            LoadSongScaledInstant,
            NextSongDelayed,
            NextSongInstant,
            PreviousSongDelayed,
            PreviousSongInstant,
            FirstSongDelayed,
            FirstSongInstant,
            LastSongDelayed,
            LastSongInstant,
            NextSongPartDelayed,
            NextSongPartInstant,
            PreviousSongPartDelayed,
            PreviousSongPartInstant,
            LoadSongByProgramDelayed,
            LoadSongByProgramInstant,
            LoadSongByIndexDelayed,
            LoadSongByIndexInstant,
            LoadSpecificSongByProgramDelayed,
            LoadSpecificSongByProgramInstant,
            SelectedSongIndex,
            SelectedSongScaled,
            SelectedSongProgram,
            SelectedSongName,
            Name,
        };

        public const string ClassName="global.setList";

        /// <summary>
        /// Cached source values start at -2, which the computed values never take, since they fall
        /// back to -1 when there is no song; the first DetectAndFireChanges call therefore fires
        /// every source point.
        /// </summary>
        int _lastProgram = -2;
        int _lastIndexedPosition = -2;
        float _lastScaledPosition = -2;
        string _lastSongName;
        string _lastName;
        /// <summary>
        /// Created lazily by GetParameters and then reused, one object per parameter kind shared by
        /// the Delayed and Instant points.
        /// </summary>
        SongIndexParameters _songIndexParameters;
        SongProgramParameters _songProgramParameters;

        /// <summary>
        /// Notified with the ID of each source point whose value changed; exposed to listeners
        /// through ValueChangeSource.
        /// </summary>
        BindingValueChangeSource _valueChangeSource = new BindingValueChangeSource();

        /// <summary>
        /// Subscribes before the first MonitorSetList call so that a later swap of the set list
        /// also reaches the handlers of the new list; passing null as the old list means nothing is
        /// unsubscribed at start.
        /// </summary>
        public SetList(ObvolioApp owner)
        {
            _application = owner;
            // The event supplies only the previous list, so the new one is read from the
            // application at the moment the event is raised.
            _application.SetListChanged += (_oldSetlist) =>
            {
                MonitorSetList(_application.SetList, _oldSetlist);
            };
            // A title change does not pass through the set-list entry events, so it is routed
            // straight to the change detector.
            _application.SetListNameChanged += DetectAndFireChanges;
            MonitorSetList(_application.SetList, null);
        }

        /// <summary>
        /// Moves this object's handlers from the old list to the new one so that events from a
        /// replaced list no longer reach it; either argument may be null, for example at start-up
        /// or when no list is loaded.
        /// </summary>
        protected void MonitorSetList(Obvolio.SetLists.SetList newSetList, Obvolio.SetLists.SetList oldSetList)
        {
            if (oldSetList!=null)
            {
                oldSetList.CurrentSongChanged -= OnCurrentSongChanged;
                oldSetList.EntryOrderChanged -= DetectAndFireChanges;
                oldSetList.EntryAdded -= OnSongAddedRemovedOrChanged;
                oldSetList.EntryRemoved -= OnSongAddedRemovedOrChanged;
                oldSetList.EntryChanged -= OnSongAddedRemovedOrChanged;
                oldSetList.EntryMoved -= OnSongMoved;
            }
            if (newSetList!=null)
            {
                newSetList.CurrentSongChanged += OnCurrentSongChanged;
                newSetList.EntryOrderChanged += DetectAndFireChanges;
                newSetList.EntryAdded += OnSongAddedRemovedOrChanged;
                newSetList.EntryRemoved += OnSongAddedRemovedOrChanged;
                newSetList.EntryChanged += OnSongAddedRemovedOrChanged;
                newSetList.EntryMoved += OnSongMoved;
            }
        }

        /// <summary>
        /// The entry handlers ignore their arguments and recompute every source value, since an
        /// add, remove, move or reorder can shift the current song's index and scaled position
        /// without changing the song itself.
        /// </summary>
        void OnCurrentSongChanged(int index, SetListEntry oldSong)
        {
            DetectAndFireChanges();
        }

        void OnSongAddedRemovedOrChanged(int index, SetListEntry Song)
        {
            DetectAndFireChanges();
        }

        void OnSongMoved(int from, int to)
        {
            DetectAndFireChanges();
        }

        /// <summary>
        /// Recomputes each source value from the live set list and fires a change only where it
        /// differs from the cache; the listeners then read the value through GetBindableValue or
        /// GetBindableObjectValue, not through these fields.
        /// </summary>
        protected void DetectAndFireChanges()
        {
            // Defaults of -1 stand for an absent list, an empty list or no current song, so any of
            // those three states reports the same values.
            int thisProgram = -1;
            int theIndex = -1;
            float theScaled = -1;
            var setlist = _application.SetList;
            // Index and scaled position come from JustSongs, so they count only the songs in the
            // list.
            if (setlist != null && setlist.JustSongs.Count>0)
            {
                var song = setlist.CurrentSong;
                if (song!=null)
                {
                    thisProgram = song.ProgramNumber;
                    theIndex = setlist.JustSongs.IndexOf(song);
                    theScaled = Binding.SafeNormalize(theIndex, setlist.JustSongs.Count);
                }
            }

            // Each source is compared on its own, so a move that keeps the same song but changes
            // its position fires the index and scaled points and not the program point.
            if (thisProgram != _lastProgram)
            {
                _valueChangeSource.Fire((long)ID.SelectedSongProgram);
                _lastProgram = thisProgram;
            }

            if (theIndex != _lastIndexedPosition)
            {
                _lastIndexedPosition = theIndex;
                _valueChangeSource.Fire((long)ID.SelectedSongIndex);
            }

            if (theScaled != _lastScaledPosition)
            {
                _lastScaledPosition = theScaled;
                _valueChangeSource.Fire((long)ID.SelectedSongScaled);
            }

            // A missing set list yields an empty title; because the cached names start as null, an
            // empty string on the first call still differs and fires.
            string name = setlist == null ? "" : setlist.Title;
            if (name!=_lastName)
            {
                _lastName = name;
                _valueChangeSource.Fire((long)ID.Name);
            }

            // An absent list and no current song both give an empty name, matching what
            // GetBindableObjectValue returns for those cases.
            string songName = setlist == null ? "" : (setlist.CurrentSong == null ? "" : setlist.CurrentSong.Name);
            if (_lastSongName != songName)
            {
                _lastSongName = songName;
                _valueChangeSource.Fire((long)ID.SelectedSongName);
            }
        }

        string IBindingClass.Name
        {
            get { return "global.setList"; }
        }

        IEnumerable<string> IBindingClass.AliasNames
        {
            get { yield break; }
        }

        /// <summary>
        /// Whether this object can act as a binding source depends on the edition feature check,
        /// while it can always act as a target.
        /// </summary>
        bool IBindingClass.IsSource => Edition.Has(Feature.BindingSource);

        bool IBindingClass.IsTarget => true;

        /// <summary>
        /// Reporting zero indexes means the object has no indexed variants, and the index members
        /// below throw if called.
        /// </summary>
        int IBindingClass.GetIndexCount()
        {
            return 0;
        }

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

        /// <summary>
        /// Returns the single shared instance whatever indexes are passed.
        /// </summary>
        IBindable IBindingClass.CreateInstance(object[] indicies)
        {
            return this;
        }

        public IBindingClass Class
        {
            get { return this; }
        }

        public string DisplayName
        {
            get { return Translation.T("Set List"); }
        }

        public string GetBindingPointPickerTitle(bool target)
        {
            return Translation.T("Action");
        }

        /// <summary>
        /// The string identifiers name each point alongside the numeric ID; the Explicit parameter
        /// kind on the LoadSpecific points makes them take their parameter from GetParameters
        /// rather than from the incoming value.
        /// </summary>
        public IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
        {
            // Targets
            if (targets)
            {
                // Program-kind targets take an integer in the incoming value, which
                // SetBindableValue truncates to a program number or list index.
                yield return new BindingPoint((long)ID.LoadSongByProgramDelayed, "loadSongByProgramDelayed", Translation.T("Load Song by Program (Delayed)"), BindingPointKind.Program);
                yield return new BindingPoint((long)ID.LoadSongByProgramInstant, "loadSongByProgramInstant", Translation.T("Load Song by Program (Instant)"), BindingPointKind.Program);
                yield return new BindingPoint((long)ID.LoadSongByIndexDelayed, "loadSongByIndexDelayed", Translation.T("Load Song by Index (Delayed)"), BindingPointKind.Program);
                yield return new BindingPoint((long)ID.LoadSongByIndexInstant, "loadSongByIndexInstant", Translation.T("Load Song by Index (Instant)"), BindingPointKind.Program);
                yield return new BindingPoint((long)ID.NextSongDelayed, "nextSongDelayed", Translation.T("Next Song (Delayed)"));
                yield return new BindingPoint((long)ID.NextSongInstant, "nextSongInstant", Translation.T("Next Song (Instant)"));
                yield return new BindingPoint((long)ID.PreviousSongDelayed, "previousSongDelayed", Translation.T("Previous Song (Delayed)"));
                yield return new BindingPoint((long)ID.PreviousSongInstant, "previousSongInstant", Translation.T("Previous Song (Instant)"));
                yield return new BindingPoint((long)ID.FirstSongDelayed, "firstSongDelayed", Translation.T("First Song (Delayed)"));
                yield return new BindingPoint((long)ID.FirstSongInstant, "firstSongInstant", Translation.T("First Song (Instant)"));
                yield return new BindingPoint((long)ID.LastSongDelayed, "lastSongDelayed", Translation.T("Last Song (Delayed)"));
                yield return new BindingPoint((long)ID.LastSongInstant, "lastSongInstant", Translation.T("Last Song (Instant)"));
                yield return new BindingPoint((long)ID.NextSongPartDelayed, "nextSongPartDelayed", Translation.T("Next Song or Part (Delayed)"));
                yield return new BindingPoint((long)ID.NextSongPartInstant, "nextSongPartInstant", Translation.T("Next Song or Part (Instant)"));
                yield return new BindingPoint((long)ID.PreviousSongPartDelayed, "previousSongPartDelayed", Translation.T("Previous Song or Part (Delayed)"));
                yield return new BindingPoint((long)ID.PreviousSongPartInstant, "previousSongPartInstant", Translation.T("Previous Song or Part (Instant)"));
                yield return new BindingPoint((long)ID.LoadSpecificSongDelayed, "loadSpecificSongDelayed", Translation.T("Load Song with Index (Delayed)") ) { ParameterKind = BindingPointParameterKind.Explicit };
                yield return new BindingPoint((long)ID.LoadSpecificSongInstant, "loadSpecificSongInstant", Translation.T("Load Song with Index (Instant)") ) { ParameterKind = BindingPointParameterKind.Explicit };
                yield return new BindingPoint((long)ID.LoadSpecificSongByProgramDelayed, "loadSpecificSongByProgramDelayed", Translation.T("Load Song with Program (Delayed)") ) { ParameterKind = BindingPointParameterKind.Explicit };
                yield return new BindingPoint((long)ID.LoadSpecificSongByProgramInstant, "loadSpecificSongByProgramInstant", Translation.T("Load Song with Program (Instant)") ) { ParameterKind = BindingPointParameterKind.Explicit };
                // Scaled targets expect a value from 0 to 1, matching the range given by
                // GetBindableRange.
                yield return new BindingPoint((long)ID.LoadSongScaledDelayed, "loadSongScaledDelayed", Translation.T("Load Song Scaled (Delayed)"), BindingPointKind.Scaled);
                yield return new BindingPoint((long)ID.LoadSongScaledInstant, "loadSongScaledInstant", Translation.T("Load Song Scaled (Instant)"), BindingPointKind.Scaled);
            }

            // Source
            if (sources)
            {
                // The program source is NullableProgram, so it has a value for no current song,
                // which GetBindableValue supplies.
                yield return new BindingPoint((long)ID.SelectedSongIndex, "selectedSongIndex", Translation.T("Selected Song Index"), BindingPointKind.Program);
                yield return new BindingPoint((long)ID.SelectedSongScaled, "selectedSongScaled", Translation.T("Selected Song Scaled"), BindingPointKind.Scaled);
                yield return new BindingPoint((long)ID.SelectedSongProgram, "selectedSongProgram", Translation.T("Selected Song Program"), BindingPointKind.NullableProgram);
                yield return new BindingPoint((long)ID.SelectedSongName, "selectedSongName", Translation.T("Selected Song Name"), BindingPointKind.String);
                yield return new BindingPoint((long)ID.Name, "name", Translation.T("Name"), BindingPointKind.String);
            }
        }

        public IEnumerable<string> AliasNames
        {
            get { yield break; }
        }

        public BindingValueChangeSource ValueChangeSource
        {
            get { return _valueChangeSource; }
        }

        public void SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
        {
            // Get the delay mode
            DelayLoadMode delayMode = (bindingPoint % 2) == 0 ? DelayLoadMode.DelayLoadAtEndOfCurrentSong : DelayLoadMode.InstantLoad;
            // The parity of the point picks the delay mode, and rounding down to even maps both
            // members of a pair to the Delayed one, so each case below is reached through that
            // member; for example NextSongInstant is odd, giving instant loading, and rounds down
            // to NextSongDelayed.
            bindingPoint = bindingPoint / 2 * 2;

            // Check for load song part points
            switch ((ID)bindingPoint)
            {
                // Song-part navigation is a static call on the set-list type and is handled before
                // the null and empty checks, so it still runs when there is no list or the list
                // has no songs.
                case ID.PreviousSongPartDelayed:
                case ID.PreviousSongPartInstant:
                    Obvolio.SetLists.SetList.LoadNextSongPart(SwitchSongReason.MIDI, -1, delayMode);
                    return;

                case ID.NextSongPartDelayed:
                case ID.NextSongPartInstant:
                    Obvolio.SetLists.SetList.LoadNextSongPart(SwitchSongReason.MIDI, +1, delayMode);
                    return;
            }

            // Other changes need set list
            var setList = _application.SetList;
            // All remaining actions need at least one song, so they are silently ignored when
            // there is no list or it holds no songs.
            if (setList == null || setList.JustSongs.Count == 0)
                return;

            switch ((ID)(bindingPoint))
            {
                case ID.LoadSpecificSongDelayed:
                case ID.LoadSpecificSongInstant:
                    {
                        // Get absolute index
                        int absoluteIndex = param;
                        // The parameter is a zero-based position in JustSongs; an index outside
                        // the list is ignored rather than clamped.
                        if (absoluteIndex >= 0 && absoluteIndex < setList.JustSongs.Count)
                        {
                            // Load the song
                            setList.LoadSongInteractive(SwitchSongReason.MIDI, setList.JustSongs[absoluteIndex], delayMode, "(first)");
                        }

                        break;
                    }

                case ID.LoadSpecificSongByProgramDelayed:
                case ID.LoadSpecificSongByProgramInstant:
                    {
                        // The parameter holds a program number, and nothing loads when no song in
                        // the list has that program.
                        int progNumber = param;
                        var song = setList.FindSongByProgramNumber(progNumber);
                        if (song != null)
                        {
                            // Load the song
                            setList.LoadSongInteractive(SwitchSongReason.MIDI, song, delayMode, "(first)");
                        }
                        break;
                    }

                case ID.LoadSongScaledDelayed:
                case ID.LoadSongScaledInstant:
                    {
                        // Load song at scaled position in setlist
                        int Index = (int)(((float)(setList.JustSongs.Count - 1) * value) + 0.49f);
                        // The index comes from scaling the value across the last position and
                        // adding 0.49 before truncating; with five songs, 0.6 gives 4 × 0.6 + 0.49
                        // = 2.89, so index 2, while 0.63 gives 3.01, so index 3. Results outside
                        // the list are ignored.
                        if (Index >= 0 && Index < setList.JustSongs.Count)
                        {
                            setList.LoadSongInteractive(SwitchSongReason.MIDI, setList.JustSongs[Index], delayMode, "(first)");
                        }

                        break;
                    }

                case ID.LoadSongByProgramDelayed:
                case ID.LoadSongByProgramInstant:
                    {
                        // The incoming value is truncated toward zero, so 5.9 looks up program 5.
                        int progNumber = (int)value;
                        var song = setList.FindSongByProgramNumber(progNumber);
                        if (song != null)
                        {
                            setList.LoadSongInteractive(SwitchSongReason.MIDI, song, delayMode, "(first)");
                        }

                        break;
                    }

                case ID.LoadSongByIndexDelayed:
                case ID.LoadSongByIndexInstant:
                    {
                        // Truncation turns values such as 2.7 into index 2, and values outside the
                        // list load nothing.
                        int Index = (int)value;
                        if (Index >= 0 && Index < setList.JustSongs.Count)
                        {
                            setList.LoadSongInteractive(SwitchSongReason.MIDI, setList.JustSongs[Index], delayMode, "(first)");
                        }

                        break;
                    }

                case ID.NextSongDelayed:
                case ID.NextSongInstant:
                    // Steps by one song in either direction, passing the application-wide wrap
                    // setting so that the next and previous points follow the same rule.
                    setList.LoadNextSong(SwitchSongReason.MIDI, +1, delayMode, ObvolioApp.Instance.WrapAtEndOfSetList, "(first)");
                    break;

                case ID.PreviousSongDelayed:
                case ID.PreviousSongInstant:
                    setList.LoadNextSong(SwitchSongReason.MIDI, -1, delayMode, ObvolioApp.Instance.WrapAtEndOfSetList, "(first)");
                    break;

                case ID.FirstSongDelayed:
                case ID.FirstSongInstant:
                    setList.LoadFirstSong(SwitchSongReason.MIDI, delayMode);
                    break;

                case ID.LastSongDelayed:
                case ID.LastSongInstant:
                    setList.LoadLastSong(SwitchSongReason.MIDI, delayMode);
                    break;
            }
        }

        /// <summary>
        /// Only the three numeric sources and the index, program and scaled targets are answered;
        /// any other point reaches the NotImplementedException at the end, and with no set list
        /// every point returns 0.
        /// </summary>
        public float GetBindableValue(long bindingPoint)
        {
            var setList = _application.SetList;
            if (setList == null)
                return 0;

            switch ((ID)bindingPoint)
            {
                case ID.SelectedSongIndex:
                {
                    var currentSong = setList.CurrentSong;
                    return setList.JustSongs.IndexOf(currentSong);

                }

                case ID.SelectedSongScaled:
                {
                    var currentSong = setList.CurrentSong;
                    return Binding.SafeNormalize(setList.JustSongs.IndexOf(currentSong), setList.JustSongs.Count);
                }

                // With no current song the program source returns the fixed value 2097151 instead
                // of a program number.
                case ID.SelectedSongProgram:
                {
                    var currentSong = setList.CurrentSong;
                    if (currentSong == null)
                        return 2097151f;
                    return currentSong.ProgramNumber;
                }

                // The target points report their position from CurrentSongDelayed rather than
                // CurrentSong, so a bound control reflects that song; the program variant returns
                // -1 when there is none.
                case ID.LoadSongByProgramDelayed:
                case ID.LoadSongByProgramInstant:
                {
                    var currentSong = setList.CurrentSongDelayed;
                    if (currentSong == null)
                        return -1;
                    return currentSong.ProgramNumber;
                }

                case ID.LoadSongByIndexDelayed:
                case ID.LoadSongByIndexInstant:
                    {
                        var currentSong = setList.CurrentSongDelayed;
                        return setList.JustSongs.IndexOf(currentSong);
                    }

                case ID.LoadSongScaledDelayed:
                case ID.LoadSongScaledInstant:
                    {
                        var currentSong = setList.CurrentSongDelayed;
                        return Binding.SafeNormalize(setList.JustSongs.IndexOf(currentSong), setList.JustSongs.Count);
                    }

            }

            // Reached by the song-name and title points, which are string values served by
            // GetBindableObjectValue, and by the actions that carry no value.
            throw new NotImplementedException("SetList::GetBindableValue()");
        }

        /// <summary>
        /// Serves the two string sources; with no set list both give an empty string, and any other
        /// point throws.
        /// </summary>
        object IBindableObjectValue.GetBindableObjectValue(long bindingPoint)
        {
            var setList = _application.SetList;
            if (setList == null)
                return "";

            switch ((ID)bindingPoint)
            {
                case ID.SelectedSongName:
                {
                    var currentSong = setList.CurrentSong;
                    if (currentSong == null)
                        return "";
                    return currentSong.Name;

                }

                // The title is returned as the set list holds it, with no substitution for a
                // missing title.
                case ID.Name:
                    return setList.Title;
            }

            throw new NotImplementedException("SetList::GetBindableObjectValue()");
        }


        /// <summary>
        /// Only the scaled points have a declared range, 0 to 1, and the other points throw, so
        /// callers must ask only for scaled points.
        /// </summary>
        public VariableRange GetBindableRange(long bindingPoint)
        {
            switch ((ID)bindingPoint)
            {
                case ID.LoadSongScaledInstant:
                case ID.LoadSongScaledDelayed:
                case ID.SelectedSongScaled:
                    return new VariableRange(0, 1);
            }

            throw new NotImplementedException("SetList::GetRange()");
        }

        /// <summary>
        /// Both the Delayed and Instant variant of a LoadSpecific pair share one cached parameters
        /// object, created on first request; points without explicit parameters return null.
        /// </summary>
        public IBindableParameters GetParameters(long bindingPoint)
        {
            switch((ID)bindingPoint)
            {
                case ID.LoadSpecificSongDelayed:
                case ID.LoadSpecificSongInstant:
                {
                    // The object keeps a reference to its owner and reads the set list only when
                    // asked, so it stays valid after the set list is swapped.
                    if (_songIndexParameters == null)
                        _songIndexParameters = new SongIndexParameters(this);
                    return _songIndexParameters;
                }

                case ID.LoadSpecificSongByProgramDelayed:
                case ID.LoadSpecificSongByProgramInstant:
                {
                    if (_songProgramParameters == null)
                        _songProgramParameters = new SongProgramParameters(this);

                    return _songProgramParameters;
                }
            }

            return null;
        }

        /// <summary>
        /// Supplies the popup choices for the load-by-index points; a parameter is a zero-based
        /// song position, shown and typed offset by Core.ProgramNumber.BaseProgram.
        /// </summary>
        class SongIndexParameters : IBindableParametersPopup
        {
            SetList _owner;
            public SongIndexParameters(SetList owner)
            {
                _owner = owner;
            }

            public IEnumerable<int> EnumParameters()
            {
                // Offers the fixed positions 0 through 254, whatever the length of the current
                // list.
                return Enumerable.Range(0, 255);
            }

            public string FormatParameterTransient(int param)
            {
                var setList = _owner._application.SetList;
                // A position with no matching song, or no set list, is shown as not available
                // rather than failing, so stale choices still display.
                if (setList==null || param<0 || param>=setList.JustSongs.Count)
                    return string.Format(Translation.T("#{0} - N/A"), param + Core.ProgramNumber.BaseProgram);

                var song = setList.JustSongs[param];
                return string.Format("#{0} - {1}", param + Core.ProgramNumber.BaseProgram, song.Name);
            }

            public string FormatParameter(int param)
            {
                return string.Format(Translation.T("#{0}"), param + Core.ProgramNumber.BaseProgram);
            }

            public string ParameterPopupTitle
            {
                get { return "Choose Song Index"; }
            }

            /// <summary>
            /// Accepts a plain integer as displayed, so it subtracts the display offset again; only
            /// results from 0 to 127 are returned, and anything else, including text that is not a
            /// number, throws InvalidDataException.
            /// </summary>
            public int ParseParameter(string str)
            {
                int v;
                if (int.TryParse(str, out v))
                {
                    v -= Core.ProgramNumber.BaseProgram;
                    if (v >= 0 && v <= 127)
                        return v;
                }

                throw new System.IO.InvalidDataException("Invalid parameter");
            }
        }

        /// <summary>
        /// Supplies the popup choices for the load-by-program points, where the parameter is a
        /// program number and not a position.
        /// </summary>
        class SongProgramParameters : IBindableParametersPopup
        {
            SetList _owner;

            public SongProgramParameters(SetList owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Lists only the program numbers used by the current songs, each once and in ascending
            /// order, and nothing when no set list is loaded.
            /// </summary>
            public IEnumerable<int> EnumParameters()
            {
                var setList = _owner._application.SetList;
                if (setList == null)
                    return Enumerable.Empty<int>();

                return setList.JustSongs.Select(x => x.ProgramNumber).Distinct().OrderBy(x => x);
            }

            /// <summary>
            /// Shows the name of the first song found by FindSongByProgramNumber, or marks the
            /// number not available when no song or no set list matches.
            /// </summary>
            public string FormatParameterTransient(int param)
            {
                var setList = _owner._application.SetList;
                if (setList != null)
                {
                    var song = setList.FindSongByProgramNumber(param);
                    if (song != null)
                    {
                        return string.Format("#{0} - {1}", ProgramNumber.Format(param), song.Name);
                    }
                }

                return string.Format(Translation.T("#{0} - N/A"), ProgramNumber.Format(param));
            }

            public string FormatParameter(int param)
            {
                return string.Format(Translation.T("#{0}"), ProgramNumber.Format(param));
            }

            public string ParameterPopupTitle
            {
                get { return "Choose Song Program"; }
            }

            /// <summary>
            /// Parsing goes through ProgramNumber.TryParse, the counterpart of ProgramNumber.Format
            /// used for display, and any text it rejects throws InvalidDataException.
            /// </summary>
            public int ParseParameter(string str)
            {
                int v;
                if (ProgramNumber.TryParse(str, out v))
                    return v;

                throw new System.IO.InvalidDataException("Invalid parameter");
            }
        }
    }
}
