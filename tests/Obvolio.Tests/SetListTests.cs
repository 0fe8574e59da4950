/*
 * Tests set lists against the one application instance that TestApp shares: files saved and
 * reopened, entries edited and undone, stepping through songs and their states, delayed and
 * preloaded loads, and per-song overrides. Work that touches the application runs inside
 * TestApp.Run. A load that is posted as a callback is checked in the following Run call, after the
 * callback has run. Song files go into a temp folder made for this run, so relative paths and
 * moved files can be checked. Tests that open a list close it again with Close or CloseSetList, so
 * the next test starts with no list and no song.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obvolio.Core;
using Obvolio.SetLists;
using Xunit;

namespace Obvolio.Tests
{
    // Set lists on the shared application: files, entries edited with undo, navigation,
    // preloading and per-song overrides. The program's PrepareSetList opens songs with OpenSong.
    public class SetListTests
    {
        /// <summary>
        /// Static and suffixed with a fresh GUID, so every test in the class shares one folder that
        /// no other run uses; Entry and EntryWithStates both write songs into its Songs subfolder.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvolio-setlist-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit builds a new instance for every test, so each test points the global instance back
        /// at TestApp's application, even when another test class swapped it for its own
        /// application.
        /// </summary>
        public SetListTests()
        {
            ObvolioApp.Instance = TestApp.App;
        }

        static ObvolioApp App => TestApp.App;

        /// <summary>
        /// Writes a song file named after the entry under Folder/Songs and returns an entry for it;
        /// the program number defaults to 0 when not given.
        /// </summary>
        static SetListSong Entry(string name, int program = 0) =>
            new SetListSong { SongFile = TestApp.WriteSongFile(Path.Combine(Folder, "Songs"), name), ProgramNumber = program };

        // Opens a new set list of the given entries through a saved file
        static SetList Open(params SetListEntry[] entries)
        {
            // A null argument gives a fresh, unsaved list; an index of -1 appends, so the entries
            // keep the order they were passed in.
            App.NewSetList(null);
            foreach (var e in entries)
                App.SetList.InsertEntry(-1, e);
            // A GUID file name keeps each list opened this way apart from the others in the shared
            // folder.
            var file = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".obvolioSetList");
            Assert.True(App.SaveSetList(file));
            // Reopening replaces the list in memory with what was read from disk, so callers get
            // entries that went through the file format, not the instances they passed in.
            Assert.True(App.OpenSetList(file));
            return App.SetList;
        }

        /// <summary>
        /// Closes the set list before the song; the preload test relies on the final CloseSong to
        /// unload the song that the list left loaded.
        /// </summary>
        static void Close()
        {
            App.CloseSetList();
            App.CloseSong();
        }

        [Fact]
        public void SetListIsSavedWithRelativePathsAndOpenedAgain()
        {
            // The list sits beside the Songs folder, so each song path is stored relative to it,
            // for example "./Songs/Opener.obvolioSong".
            var file = Path.Combine(Folder, "Gig.obvolioSetList");
            TestApp.Run(() =>
            {
                App.NewSetList(null);
                var setList = App.SetList;
                // Appending gives the order break, Opener, Closer, which the asserts after
                // reopening rely on.
                setList.InsertEntry(-1, new SetListBreak { Title = "Set 1" });
                setList.InsertEntry(-1, Entry("Opener", 5));
                // Takes only the file path from a fresh Entry, so Closer keeps program number 0
                // and adds a tempo override of 90.
                setList.InsertEntry(-1, new SetListSong { SongFile = Entry("Closer").SongFile, TempoOverride = 90 });
                Assert.True(setList.Modified);
                // Saving clears Modified and takes the title from the file name without its
                // extension: "Gig.obvolioSetList" gives "Gig".
                Assert.True(App.SaveSetList(file));
                Assert.False(setList.Modified);
                Assert.Equal("Gig", setList.Title);
                App.CloseSetList();
                Assert.Null(App.SetList);
            });
            // The saved JSON is read after the Run has finished, because checking the file needs
            // no application state.
            var json = File.ReadAllText(file);
            Assert.Contains("\"kind\": \"break\"", json);
            Assert.Contains("\"songFileRelative\": \"./Songs/Opener.obvolioSong\"", json);
            Assert.Contains("\"tempoOverride\": 90", json);

            // Moved with its songs, it finds them by their relative paths
            var moved = Path.Combine(Folder, "moved");
            Directory.CreateDirectory(moved);
            // The list and its Songs folder move together, so only the relative path still matches
            // where the songs now are.
            Directory.Move(Path.Combine(Folder, "Songs"), Path.Combine(moved, "Songs"));
            File.Move(file, Path.Combine(moved, "Gig.obvolioSetList"));
            TestApp.Run(() =>
            {
                Assert.True(App.OpenSetList(Path.Combine(moved, "Gig.obvolioSetList")));
                // JustSongs leaves out the break, so the two songs come back in order while
                // Entries[0] is still the break.
                var songs = App.SetList.JustSongs;
                Assert.Equal(2, songs.Count);
                Assert.Equal(Path.Combine(moved, "Songs", "Opener.obvolioSong"), songs[0].SongFile);
                // Opener kept program 5 and Closer kept its tempo override of 90 through the round
                // trip.
                Assert.Equal((5, 90.0), (songs[0].ProgramNumber, songs[1].TempoOverride.Value));
                Assert.Equal("Set 1", ((SetListBreak)App.SetList.Entries[0]).Title);
                App.CloseSetList();
            });
        }

        [Fact]
        public void EntriesWithoutKindLoadAsSongs()
        {
            // This song is written straight into Folder, not into Songs, and is referenced by its
            // absolute path.
            var song = TestApp.WriteSongFile(Folder, "Old Entry");
            var file = Path.Combine(Folder, "Old.obvolioSetList");
            // Writes the older form of the file: a "songs" array whose entries have an absolute
            // "songFile" and no "kind". JsonConvert.ToString quotes and escapes the path so that
            // it is valid JSON.
            File.WriteAllText(file, "{\"songs\":[{\"songFile\":" + Newtonsoft.Json.JsonConvert.ToString(song) + ",\"programNumber\":3}]}");
            TestApp.Run(() =>
            {
                // The host may refuse a set list
                var prepare = App.PrepareSetList;
                // When the PrepareSetList hook returns false, OpenSetList fails and no list is
                // left open. The finally block puts the original hook back so the tests that
                // follow get normal opening.
                App.PrepareSetList = setList => false;
                try
                {
                    Assert.False(App.OpenSetList(file));
                    Assert.Null(App.SetList);
                }
                finally
                {
                    App.PrepareSetList = prepare;
                }

                Assert.True(App.OpenSetList(file));
                // Assert.Single and IsType together require exactly one entry, and it must have
                // loaded as a song entry.
                var entry = Assert.IsType<SetListSong>(Assert.Single(App.SetList.Entries));
                Assert.Equal(song, entry.SongFile);
                App.CloseSetList();
            });
        }

        [Fact]
        public void EntriesAreEditedWithUndo()
        {
            TestApp.Run(() =>
            {
                // A list built directly, without the application, so every edit below goes only
                // through its own undo manager.
                var setList = new SetList();
                var c = new SetListSong { SongFile = "/songs/C.obvolioSong" };
                var a = new SetListSong { SongFile = "/songs/A.obvolioSong" };
                var b = new SetListSong { SongFile = "/songs/B.obvolioSong" };
                setList.InsertEntry(-1, c);
                setList.InsertEntry(-1, a);
                setList.InsertEntry(-1, new SetListBreak());
                setList.InsertEntry(-1, b);
                // Entries are c, a, break, b; the break is skipped, so the songs read c, a, b.
                Assert.Equal(new[] { c, a, b }, setList.JustSongs);

                // A section starts at its break, or at -1 when it comes before the first break,
                // and its count includes that start slot. Here (-1, 3) covers slots -1, 0, 1 and
                // (2, 2) covers the break at 2 and b at 3.
                var map = setList.BuildSectionMap();
                Assert.Equal((-1, 3, 2, 2), (map[0].startIndex, map[0].count, map[1].startIndex, map[1].count));
                // Sorting section 0 by Name turns c, a into a, c and leaves b, which is in the
                // other section, where it was.
                setList.SortSelection(new[] { 0 }, Comparer<SetListEntry>.Create((x, y) => string.Compare(((SetListSong)x).Name, ((SetListSong)y).Name)));
                Assert.Equal(new[] { a, c, b }, setList.JustSongs);
                // One undo reverts the whole sort, not a single swap.
                setList.UndoManager.Undo();
                Assert.Equal(new[] { c, a, b }, setList.JustSongs);

                // Moving entry 3 (b) to index 0 gives b, c, a, break, so b becomes FirstSong.
                setList.MoveSong(3, 0);
                Assert.Same(b, setList.FirstSong);
                setList.DeleteEntry(c);
                Assert.Equal(new[] { b, a }, setList.JustSongs);
                // From here on there are four undoable edits: delete, program number, transpose
                // and colour.
                setList.ChangeProgramNumber(a, 7);
                Assert.Same(a, setList.FindSongByProgramNumber(7));
                setList.EditEntry(a, () => a.TransposeOverride = 2);
                setList.SetColor(a, (BasicColor)3);
                // The four undos revert, in order, SetColor, EditEntry, ChangeProgramNumber and
                // DeleteEntry. The earlier MoveSong stays, so c returns between b and a.
                for (int i = 0; i < 4; i++)
                    setList.UndoManager.Undo();
                Assert.Equal((0, (int?)null, (BasicColor)0), (a.ProgramNumber, a.TransposeOverride, a.Color));
                Assert.Equal(new[] { b, c, a }, setList.JustSongs);
            });
        }

        // A song with two states, "A" and "B"
        static SetListSong EntryWithStates(string name, int program)
        {
            // Written by hand with two states, A and B, and A as the current state, so that
            // stepping through the song's parts can be tested.
            var file = Path.Combine(Folder, "Songs", name + ".obvolioSong");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "{\"objects\":[{\"kind\":\"InputPortProvider\",\"name\":\"InputPort\",\"uniqueId\":1}," +
                "{\"kind\":\"OutputPortProvider\",\"name\":\"OutputPort\",\"uniqueId\":2}]," +
                "\"states\":[{\"id\":1,\"name\":\"A\"},{\"id\":2,\"name\":\"B\"}],\"currentState\":\"A\"}");
            return new SetListSong { SongFile = file, ProgramNumber = program };
        }

        [Fact]
        public void SongsAreSteppedThroughWithTheirPartsAndOverrides()
        {
            TestApp.Run(() =>
            {
                // The overrides are set on the entry before the list is saved and reopened, so
                // they must survive the file.
                var one = EntryWithStates("One", 1);
                one.TempoOverride = 90;
                one.TransposeOverride = -2;
                Open(one, Entry("Two", 2));
                // An instant load is still posted as a callback, so its result is checked in the
                // next Run.
                App.SetList.LoadFirstSong(SwitchSongReason.General, DelayLoadMode.Instant);
            });
            TestApp.Run(() =>
            {
                var songs = App.SetList.JustSongs;
                Assert.Same(songs[0], App.SetList.CurrentSong);
                Assert.Equal(songs[0].SongFile, App.Song.FileName);
                // The entry's overrides replace the song's own values: the metronome tempo becomes
                // 90 and the input ports' transpose becomes -2.
                Assert.Equal((90.0, -2), (App.Song.Metronome.Tempo, App.Song.InputPorts.Transpose));
                Assert.Equal("A", App.Song.CurrentState.Name);
                // Stepping forward by 1 moves to the next state of the current song, A to B,
                // before moving on to another song.
                SetList.LoadNextSongPart(SwitchSongReason.General, 1, DelayLoadMode.Instant);
            });
            TestApp.Run(() =>
            {
                Assert.Equal("B", App.Song.CurrentState.Name);
                // B is One's last state, so the same step now moves on to the song Two.
                SetList.LoadNextSongPart(SwitchSongReason.General, 1, DelayLoadMode.Instant);
            });
            TestApp.Run(() =>
            {
                // The next song has no overrides: its own tempo and transpose
                Assert.Same(App.SetList.JustSongs[1], App.SetList.CurrentSong);
                Assert.Equal((120.0, 0), (App.Song.Metronome.Tempo, App.Song.InputPorts.Transpose));
                // Stepping back from the first part of Two goes to the previous song.
                SetList.LoadNextSongPart(SwitchSongReason.General, -1, DelayLoadMode.Instant);
            });
            TestApp.Run(() =>
            {
                // Going back lands on the last part of the previous song
                Assert.Same(App.SetList.JustSongs[0], App.SetList.CurrentSong);
                Assert.Equal("B", App.Song.CurrentState.Name);
                // A delayed load only queues the change: CurrentSong stays on One until
                // CompleteDelayLoad runs the queued load.
                App.SetList.LoadSongInteractive(SwitchSongReason.MIDI, App.SetList.FindSongByProgramNumber(2), DelayLoadMode.Delayed);
                Assert.Same(App.SetList.JustSongs[0], App.SetList.CurrentSong);
                App.CompleteDelayLoad();
                Assert.Same(App.SetList.JustSongs[1], App.SetList.CurrentSong);

                // Opening a song of the list directly selects its entry
                App.OpenSong(App.SetList.JustSongs[0].SongFile, null);
                Assert.Same(App.SetList.JustSongs[0], App.SetList.CurrentSong);
                Close();
            });
        }

        // Repeated delayed next-song-or-part presses step on from the queued song; previous is ignored meanwhile
        [Fact]
        public void DelayedNextSongPartPressesStepFromTheQueuedSong()
        {
            TestApp.Run(() =>
            {
                Open(Entry("Step One"), Entry("Step Two"), Entry("Step Three"));
                App.SetList.LoadFirstSong(SwitchSongReason.General, DelayLoadMode.Instant);
            });
            TestApp.Run(() =>
            {
                var songs = App.SetList.JustSongs;
                Assert.Same(songs[0], App.SetList.CurrentSong);
                // Worked trace: the first press queues Step Two, the second steps on from that
                // queued song to Step Three, and the -1 press is dropped while a load is still
                // pending.
                SetList.LoadNextSongPart(SwitchSongReason.General, 1, DelayLoadMode.Delayed);
                SetList.LoadNextSongPart(SwitchSongReason.General, 1, DelayLoadMode.Delayed);
                SetList.LoadNextSongPart(SwitchSongReason.General, -1, DelayLoadMode.Delayed);
                Assert.Same(songs[2], App.SetList.CurrentSongDelayed);
                // Only the final queued load runs, so the list jumps straight from Step One to
                // Step Three.
                App.CompleteDelayLoad();
                Assert.Same(songs[2], App.SetList.CurrentSong);
                Close();
            });
        }

        [Fact]
        public void PreloadedSongsStayLoadedUntilPreloadIsTurnedOff()
        {
            TestApp.Run(() =>
            {
                var setList = Open(Entry("Pre One"), Entry("Pre Two"));
                // Turning preload on loads a song for every entry and registers each song file
                // with the rack manager.
                setList.Preload = true;
                var songs = setList.JustSongs;
                Assert.True(songs.All(x => x.PreloadedSong != null && App.RackManager.IsLoaded(x.SongFile)));
                // The switch uses the entry's preloaded instance and does not read the file again.
                setList.LoadSongDirect(SwitchSongReason.General, songs[1]);
                Assert.Same(songs[1].PreloadedSong, App.Song);
                // The rename edits the preloaded song itself, so its entry reports being modified.
                App.Song.RenameObject(App.Song.OutputPorts, "Outs");
                Assert.True(songs[1].Modified);

                // Save As while preloading saves a copy and opens it; the list keeps its own song
                var copy = Path.Combine(Folder, "Pre Copy.obvolioSong");
                Assert.True(App.SaveSong(copy));
                Assert.Equal(copy, App.Song.FileName);
                Assert.NotSame(songs[1].PreloadedSong, App.Song);
                // Switches back to the list's own preloaded song, which the copy saved above
                // replaced as App.Song.
                setList.LoadSongDirect(SwitchSongReason.General, songs[1]);

                // With preload off, only the song that is current (songs[1]) stays loaded. The
                // final CloseSong in Close unloads it as well.
                setList.Preload = false;
                Assert.False(App.RackManager.IsLoaded(songs[0].SongFile));
                Assert.True(App.RackManager.IsLoaded(songs[1].SongFile));
                Close();
                Assert.False(App.RackManager.IsLoaded(songs[1].SongFile));
            });
        }
    }
}
