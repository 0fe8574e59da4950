/*
 * Most tests drive the shared application inside TestApp.Run: they build a song, save it to a
 * file, open it with app.OpenSong, inject MIDI from the onscreen keyboard and collect what reaches
 * a plugin's MIDI input by monitoring it at its default probe point. Route states, solo states,
 * run modes and key ranges are read from the opened song into lists, and the asserts mostly run on
 * those lists after TestApp.Run returns. Tests that open a song close it in a finally block. Key
 * ranges are also read over HTTP at TestApp.BaseUrl.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Obvolio.Core;
using Obvolio.Racks;
using Xunit;

namespace Obvolio.Tests
{
    // Routing of songs on the running application: MIDI and audio routes into stand-in plugins and
    // linked racks, key ranges, solo, feedback loops, MIDI filters, onscreen keyboard octaves
    public class RoutingTests
    {
        /// <summary>
        /// Songs, racks and plugin files of every test go here; the GUID keeps runs apart, and
        /// files of the same name are overwritten between tests.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvolio-routing-" + Guid.NewGuid().ToString("N"));

        public RoutingTests()
        {
            // Other test classes point the static at their own application, so each test sets it
            // back.
            ObvolioApp.Instance = TestApp.App;
        }

        // Saves a song with a plugin "Piano" (any file loads as a stand-in plugin) fed from the
        // onscreen keyboard by a split route, and opens it
        // Saves and opens a song holding a stand-in plugin (any file loads as one) of each name
        static Song OpenSongWithPlugins(ObvolioApp app, string songName, params string[] pluginNames)
        {
            Directory.CreateDirectory(Folder);
            var song = new Song();
            foreach (var name in pluginNames)
            {
                // Each plugin file is named after its plugin and holds plain text; the tests use
                // the ports of the loaded plugin.
                var pluginFile = Path.Combine(Folder, name + ".dll");
                File.WriteAllText(pluginFile, "stand-in plugin");
                song.Objects.Add(new Plugin { Name = name, PluginPath = pluginFile });
            }
            var file = Path.Combine(Folder, songName + ".obvolioSong");
            // Saved and then opened, so the song under test is the one the application loaded from
            // disk.
            song.Save(file, true);
            app.OpenSong(file, null);
            // Returns the opened song, not the local one, so routes the callers add act on the
            // live song.
            return app.Song;
        }

        /// <summary>
        /// Opens a song whose route sends onscreen keyboard notes 48 to 72 into Piano an octave up,
        /// with its key range shown, and returns that route as read from the opened song.
        /// </summary>
        static MidiRoute OpenSplitSong()
        {
            Directory.CreateDirectory(Folder);
            var pluginFile = Path.Combine(Folder, "Piano.dll");
            File.WriteAllText(pluginFile, "stand-in plugin");
            var song = new Song();
            song.Objects.Add(new Plugin { Name = "Piano", PluginPath = pluginFile });
            song.InputPorts.Routes.Add(new MidiRoute
            {
                SourcePort = "Onscreen Keyboard",
                TargetKind = RoutableObjectKind.Plugin,
                TargetName = "Piano",
                TargetPort = "MIDI In",
                KeyRangeMin = 48,
                KeyRangeMax = 72,
                Transpose = 12,
                ShowKeyRange = true,
            });
            var file = Path.Combine(Folder, "Split.obvolioSong");
            song.Save(file, true);
            // The open must succeed before the route is read back.
            Assert.True(TestApp.App.OpenSong(file, null));
            return TestApp.App.Song.InputPorts.Routes.OfType<MidiRoute>().Single();
        }

        [Fact]
        public void MidiPlayedOnTheKeyboardReachesThePluginThroughTheSplitRoute()
        {
            var app = TestApp.App;
            var received = new List<(int, int)>();
            // Start values the test must overwrite, so a run that skipped the reads fails.
            int program = -1;
            RouteState state = RouteState.Error;
            TestApp.Run(() =>
            {
                try
                {
                    var route = OpenSplitSong();
                    state = route.State;
                    var plugin = app.Song.Objects.OfType<Plugin>().Single();
                    var port = (IObjectWithMidiMonitor)plugin.MidiPorts.OfType<PluginMidiPortIn>().Single();
                    // The monitor records the status byte and first data byte of each event
                    // reaching the plugin's input.
                    port.StartMonitoring(port.DefaultProbePoint, e => received.Add((e.b1, e.b2)));

                    var keyboard = app.Environment.OnscreenKeyboardDevice.Injector;
                    // Inside the range 48 to 72, so it arrives as 60 + 12 = 72.
                    keyboard.Inject(MidiEvent.MakeNoteOn(0, 60, 100));
                    keyboard.Inject(MidiEvent.MakeNoteOn(0, 30, 100));     // below the split
                    // A program change has no key, so the key range passes it, and the plugin
                    // selects program 5.
                    keyboard.Inject(MidiEvent.MakeProgramChange(0, 5));
                    program = plugin.SelectedProgram;
                    app.Song.InputPorts.Transpose = 2;                      // the song's transpose adds to the route's
                    // 60 + 12 from the route + 2 from the song gives 74.
                    keyboard.Inject(MidiEvent.MakeNoteOn(0, 60, 100));
                    port.StopMonitoring(port.DefaultProbePoint);
                }
                finally
                {
                    // Closed even when an assert inside fails.
                    app.CloseSong();
                }
            });

            Assert.Equal(RouteState.Active, state);
            // 0x90 is note-on and 0xC0 program change, both on channel 0; note 30 never arrived.
            Assert.Equal(new[] { (0x90, 72), (0xC0, 5), (0x90, 74) }, received);
            Assert.Equal(5, program);
        }

        [Fact]
        public void EachRouteOfALayerDeliversItsCopyToThePlugin()
        {
            var app = TestApp.App;
            var received = new List<int>();
            TestApp.Run(() =>
            {
                try
                {
                    var song = OpenSongWithPlugins(app, "Layer", "Piano");
                    // Two routes with the same source and target, one of them an octave up.
                    song.InputPorts.Routes.Add(new MidiRoute { SourcePort = "Onscreen Keyboard", TargetKind = RoutableObjectKind.Plugin, TargetName = "Piano", TargetPort = "MIDI In", Transpose = 12 });
                    song.InputPorts.Routes.Add(new MidiRoute { SourcePort = "Onscreen Keyboard", TargetKind = RoutableObjectKind.Plugin, TargetName = "Piano", TargetPort = "MIDI In" });
                    var port = (IObjectWithMidiMonitor)song.Objects.OfType<Plugin>().Single().MidiPorts.OfType<PluginMidiPortIn>().Single();
                    port.StartMonitoring(port.DefaultProbePoint, e => received.Add(e.b2));
                    // A single note goes out, and each route delivers its own copy.
                    app.Environment.OnscreenKeyboardDevice.Injector.Inject(MidiEvent.MakeNoteOn(0, 60, 100));
                    port.StopMonitoring(port.DefaultProbePoint);
                }
                finally
                {
                    app.CloseSong();
                }
            });

            // Sorted, since the test fixes only which notes arrive, not in what order.
            Assert.Equal(new[] { 60, 72 }, received.OrderBy(x => x));
        }

        [Fact]
        public void KeyRangesOfTheSongAreServedAndChangesAreCoalesced()
        {
            var app = TestApp.App;
            // Each notification gives the list of routes whose key range changed.
            var changes = new List<List<MidiRoute>>();
            Action<List<MidiRoute>> handler = x => changes.Add(x);
            MidiRoute route = null;
            TestApp.Run(() =>
            {
                route = OpenSplitSong();
                // Subscribed after the song is open; both changes then happen in the same
                // TestApp.Run call.
                app.KeyRangesChanged += handler;
                route.KeyRangeMax = 70;
                route.Transpose = -12;
            });
            try
            {
                TestApp.Run(() => { });     // the posted notification
                // The two changes arrive as one notification naming the route once.
                Assert.Same(route, changes.Single().Single());

                using (var http = new HttpClient())
                {
                    var json = http.GetStringAsync(TestApp.BaseUrl + "/api/keyranges").Result;
                    // Whitespace is stripped so the JSON's formatting doesn't matter; min stays 48
                    // while max and transpose show the new values.
                    Assert.Contains("\"min\":48,\"max\":70,\"transpose\":-12", System.Text.RegularExpressions.Regex.Replace(json, "\\s", ""));
                }
            }
            finally
            {
                TestApp.Run(() =>
                {
                    // Unsubscribed so later key-range changes don't add to this list.
                    app.KeyRangesChanged -= handler;
                    app.CloseSong();
                });
            }
        }

        [Fact]
        public void EveryMidiFilterItemKindIsSavedAndLoadedWithTheRoute()
        {
            // Every kind the enum defines, so a new kind is covered without changing the test.
            var kinds = Enum.GetValues(typeof(MidiFilterItemType)).Cast<MidiFilterItemType>().ToList();
            List<Type> loadedTypes = null;
            int transpose = 0;
            TestApp.Run(() =>
            {
                var song = new Song();
                var route = new MidiRoute { SourcePort = "Main Keyboard", TargetKind = song.OutputPorts.Kind, TargetName = song.OutputPorts.Name };
                song.InputPorts.Routes.Add(route);
                foreach (var kind in kinds)
                    route.MidiFilter.Items.Add((MidiFilterItem)Activator.CreateInstance(MidiFilterItem.TypeFromEnum(kind)));
                // One value besides the defaults, so an item's settings are checked as well as its
                // type.
                route.MidiFilter.Items.OfType<MidiFilterItemTranspose>().Single().Transpose = 7;

                Directory.CreateDirectory(Folder);
                var file = Path.Combine(Folder, "Filters.obvolioSong");
                song.Save(file, true);
                var loaded = new Song();
                loaded.Load(file);
                var items = loaded.InputPorts.Routes.OfType<MidiRoute>().Single().MidiFilter.Items;
                loadedTypes = items.Select(x => x.GetType()).ToList();
                transpose = items.OfType<MidiFilterItemTranspose>().Single().Transpose;
            });

            // Each item comes back in order and as the class its kind maps to.
            Assert.Equal(kinds.Select(MidiFilterItem.TypeFromEnum), loadedTypes);
            Assert.Equal(7, transpose);
        }

        [Fact]
        public void SysExMacroTextOfABindingBecomesAnExpression()
        {
            // Space-separated hex bytes become one x-quoted literal.
            Assert.Equal("x\"F0 7E 7F 06 01 F7\"", Binding.ConvertSysExMacroToExpression("F0 7E 7F 06 01 F7"));
            // Text that isn't hex converts to an empty string.
            Assert.Equal("", Binding.ConvertSysExMacroToExpression("F0 ZZ F7"));
        }

        [Fact]
        public void SoloingAPluginDisablesTheAudioRoutesOfTheOthers()
        {
            var app = TestApp.App;
            var seen = new List<string>();
            TestApp.Run(() =>
            {
                try
                {
                    var song = OpenSongWithPlugins(app, "Solo", "Lead", "Pad");
                    var plugins = song.Objects.OfType<Plugin>().ToList();
                    foreach (var p in plugins)
                        p.Routes.Add(new AudioRoute { SourcePort = p.GetAudioSources(false).Single(), TargetKind = song.OutputPorts.Kind, TargetName = song.OutputPorts.Name, TargetPort = "Main Speakers" });
                    // Per plugin, its solo state and the state of its one route, Lead first.
                    Func<string> states = () => string.Join(",", plugins.Select(p => p.SoloState + " " + p.Routes[0].State));
                    seen.Add(states());
                    // An exclusive solo of Lead mutes Pad and disables Pad's route; turning the
                    // solo off restores both.
                    song.SetSoloExclusive(plugins[0], true);
                    seen.Add(states());
                    song.SetSoloExclusive(plugins[0], false);
                    seen.Add(states());
                }
                finally
                {
                    app.CloseSong();
                }
            });

            Assert.Equal(new[] { "Normal Active,Normal Active", "Soloed Active,Muted Disabled", "Normal Active,Normal Active" }, seen);
        }

        [Fact]
        public void OnscreenKeyboardOctavesAreKeptPerStateOfTheSong()
        {
            var app = TestApp.App;
            var seen = new List<string>();
            TestApp.Run(() =>
            {
                try
                {
                    var song = new Song();
                    // Two states, Verse at index 0 and Chorus at index 1.
                    song.InsertState("Verse", 0, null, false, false);
                    song.InsertState("Chorus", 1, null, false, false);
                    Directory.CreateDirectory(Folder);
                    var file = Path.Combine(Folder, "Octaves.obvolioSong");
                    song.Save(file, true);
                    app.OpenSong(file, "Verse");
                    // Later changes go to the opened song.
                    song = app.Song;
                    // The same keyboard-state object is read after each state load, which gives it
                    // that state's values.
                    var keyboard = song.OnscreenKeyboardState;
                    keyboard.ActiveOctaveA = 2;
                    keyboard.ActiveOctaveB = 3;
                    // With AutoSave, Verse keeps its 2/3 as Chorus loads.
                    song.LoadStateDirect(song.FindState("Chorus"), LoadStateFlags.AutoSave);
                    keyboard.ActiveOctaveA = 6;
                    keyboard.ActiveOctaveB = 7;
                    // Back on Verse: Chorus keeps 6/7, and Verse shows its 2/3 again.
                    song.LoadStateDirect(song.FindState("Verse"), LoadStateFlags.AutoSave);
                    seen.Add(keyboard.ActiveOctaveA + "/" + keyboard.ActiveOctaveB);
                    // Saving writes both states' octaves, so reopening on Chorus gives 6/7.
                    song.Save(file, true);
                    app.CloseSong();
                    app.OpenSong(file, "Chorus");
                    seen.Add(app.Song.OnscreenKeyboardState.ActiveOctaveA + "/" + app.Song.OnscreenKeyboardState.ActiveOctaveB);
                }
                finally
                {
                    app.CloseSong();
                }
            });

            Assert.Equal(new[] { "2/3", "6/7" }, seen);
        }

        [Fact]
        public void MidiReachesAPluginInsideALinkedRackWhileTheRackRuns()
        {
            var app = TestApp.App;
            var received = new List<int>();
            var modes = new List<string>();
            TestApp.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    var pluginFile = Path.Combine(Folder, "Bass.dll");
                    File.WriteAllText(pluginFile, "stand-in plugin");
                    var rack = new Rack();
                    // A rack input port named Keys, which the rack's own routes name as Rack:
                    // Keys.
                    rack.MidiPorts = new List<RackMidiPort> { new RackMidiPort { Name = "Keys", IsInput = true } };
                    rack.Objects.Add(new Plugin { Name = "Bass", PluginPath = pluginFile });
                    // Inside the rack, Keys feeds Bass an octave down with its key range shown.
                    rack.InputPorts.Routes.Add(new MidiRoute { SourcePort = "Rack: Keys", TargetKind = RoutableObjectKind.Plugin, TargetName = "Bass", TargetPort = "MIDI In", Transpose = -12, ShowKeyRange = true });
                    var rackFile = Path.Combine(Folder, "Bass Rack.obvolioRack");
                    rack.Save(rackFile, true);
                    var song = new Song();
                    song.Objects.Add(new RackHost { Name = "Bass Rack", RackFile = rackFile });
                    // The song sends the onscreen keyboard into the hosted rack's Keys port.
                    song.InputPorts.Routes.Add(new MidiRoute { SourcePort = "Onscreen Keyboard", TargetKind = RoutableObjectKind.RackHost, TargetName = "Bass Rack", TargetPort = "Keys" });
                    var file = Path.Combine(Folder, "RackSong.obvolioSong");
                    song.Save(file, true);
                    app.OpenSong(file, null);

                    var host = app.Song.Objects.OfType<RackHost>().Single();
                    var port = (IObjectWithMidiMonitor)host.Rack.Objects.OfType<Plugin>().Single().MidiPorts.OfType<PluginMidiPortIn>().Single();
                    port.StartMonitoring(port.DefaultProbePoint, e => received.Add(e.b2));
                    var keyboard = app.Environment.OnscreenKeyboardDevice.Injector;
                    // While the rack runs, 60 reaches Bass as 60 - 12 = 48.
                    keyboard.Inject(MidiEvent.MakeNoteOn(0, 60, 100));
                    // While suspended, the route into the rack is Inactive, the rack's key range
                    // is not listed, and note 62 doesn't arrive.
                    host.RunMode = RunMode.Suspended;
                    modes.Add(host.RunMode + " " + app.Song.InputPorts.Routes[0].State + " " + app.KeyRanges.Count);
                    keyboard.Inject(MidiEvent.MakeNoteOn(0, 62, 100));
                    // Running again, the route is Active, the rack's key range is listed, and 64
                    // arrives as 52.
                    host.RunMode = RunMode.Running;
                    modes.Add(host.RunMode + " " + app.Song.InputPorts.Routes[0].State + " " + app.KeyRanges.Count);
                    keyboard.Inject(MidiEvent.MakeNoteOn(0, 64, 100));
                    port.StopMonitoring(port.DefaultProbePoint);
                }
                finally
                {
                    app.CloseSong();
                }
            });

            Assert.Equal(new[] { 48, 52 }, received);
            Assert.Equal(new[] { "Suspended Inactive 0", "Running Active 1" }, modes);      // key ranges of running racks only
        }

        [Fact]
        public void ARouteClosingAFeedbackLoopIsFlaggedUntilTheLoopIsBroken()
        {
            var app = TestApp.App;
            var seen = new List<string>();
            TestApp.Run(() =>
            {
                try
                {
                    var song = OpenSongWithPlugins(app, "Loop", "Echo", "Verb");
                    var echo = song.Objects.OfType<Plugin>().Single(x => x.Name == "Echo");
                    var verb = song.Objects.OfType<Plugin>().Single(x => x.Name == "Verb");
                    // Echo's route state and whether it carries the Circular flag, then Verb's
                    // route state.
                    Func<string> states = () => $"{echo.Routes[0].State} {(echo.Routes[0].RouteFlags & RouteFlags.Circular) != 0}, {verb.Routes[0].State}";

                    // Both routes go in within one update, so the loop is judged once, at
                    // EndUpdate.
                    song.StartUpdate("feedback loop");
                    // Echo feeds Verb and Verb feeds Echo, closing a loop.
                    echo.Routes.Add(new AudioRoute { SourcePort = "Output Out", TargetKind = RoutableObjectKind.Plugin, TargetName = "Verb", TargetPort = "Input In" });
                    verb.Routes.Add(new AudioRoute { SourcePort = "Output Out", TargetKind = RoutableObjectKind.Plugin, TargetName = "Echo", TargetPort = "Input In" });
                    song.EndUpdate();
                    // Only Echo's route is flagged and in Error; Verb's stays Active.
                    seen.Add(states());
                    // Disabling Verb's route breaks the loop: Echo's route is Active and unflagged
                    // again.
                    verb.Routes[0].Enabled = false;
                    seen.Add(states());
                }
                finally
                {
                    app.CloseSong();
                }
            });

            Assert.Equal(new[] { "Error True, Active", "Active False, Disabled" }, seen);
        }
    }
}
