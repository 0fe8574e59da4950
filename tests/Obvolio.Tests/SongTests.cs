/*
 * Tests songs, racks, states, the audio engine, delayed loads, the background rack and the
 * settings files, all on the shared TestApp application. Most tests write song and rack files into
 * a temp folder made for this run, act inside TestApp.Run, and close the song so the rack manager
 * has nothing left loaded for the next test. A load posted as a callback is checked in a later Run
 * call. Results that arrive later, such as an engine restart or MIDI sent by bindings, are polled
 * with short sleeps. Tests that change hooks, handlers or defaults of the application put them
 * back, most of them in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using Obvolio.Core;
using Obvolio.Racks;
using Xunit;

namespace Obvolio.Tests
{
    // Songs, racks, states and the application's lifecycle on the shared application.
    public class SongTests
    {
        /// <summary>
        /// Shared by every test in the class; the constructor creates it because WriteSong and the
        /// rack saves write straight into it.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvolio-song-tests-" + Guid.NewGuid().ToString("N"));

        public SongTests()
        {
            ObvolioApp.Instance = TestApp.App;
            Directory.CreateDirectory(Folder);
        }

        static ObvolioApp App => TestApp.App;

        // A route from the song's input ports to its output ports; its transpose is kept per state
        static MidiRoute AddRoute(Song song)
        {
            // Routes the input ports' "Main Keyboard" source to the "Synth In" port of the song's
            // output ports. Kind and name identify the target object.
            var route = new MidiRoute
            {
                SourcePort = "Main Keyboard",
                TargetKind = song.OutputPorts.Kind,
                TargetName = song.OutputPorts.Name,
                TargetPort = "Synth In",
            };
            song.InsertRoute(song.InputPorts, route);
            return route;
        }

        [Fact]
        public void NewSongWithStatesIsSavedOpenedAtAStateRevertedAndClosed()
        {
            var file = Path.Combine(Folder, "Two Parts.obvolioSong");
            TestApp.Run(() =>
            {
                App.NewSong(null);
                var song = App.Song;
                var route = AddRoute(song);
                // The arguments are the name, the program number and a state to clone (null for
                // none). The state just inserted becomes the current state.
                song.InsertState("Verse", 1, null, false, false);
                var chorus = song.InsertState("Chorus", 2, null, false, false);
                // Chorus is current, so the transpose of 7 belongs to Chorus.
                route.Transpose = 7;
                Assert.Same(chorus, song.CurrentState);
                // Loading Verse with AutoSave stores Chorus's 7 first, then applies Verse's value
                // of 0.
                song.LoadStateDirect(song.States[0], LoadStateFlags.AutoSave);
                Assert.Equal(0, route.Transpose);
                // Saved while Verse is current, which is why the file records "currentState":
                // "Verse".
                Assert.True(App.SaveSong(file));
                App.CloseSong();
                Assert.Null(App.Song);
                // Closing the song also unloads its file from the rack manager, which tracks song
                // files as well.
                Assert.False(App.RackManager.IsLoaded(file));
            });
            var json = File.ReadAllText(file);
            Assert.Contains("\"name\": \"Chorus\"", json);
            Assert.Contains("\"currentState\": \"Verse\"", json);

            TestApp.Run(() =>
            {
                // The state named here wins over the currentState saved in the file.
                Assert.True(App.OpenSong(file, "Chorus"));
                var song = App.Song;
                Assert.Equal("Chorus", song.CurrentState.Name);
                var route = song.InputPorts.Routes.OfType<MidiRoute>().Single();
                Assert.Equal(7, route.Transpose);

                // Revert drops the unsaved edit
                song.RenameObject(song.OutputPorts, "Renamed");
                // Revert loads the file again, so the object's name goes back to "OutputPort".
                App.RevertSong();
                Assert.Equal(file, App.Song.FileName);
                Assert.Equal("OutputPort", App.Song.OutputPorts.Name);
                App.CloseSong();
            });
        }

        [Fact]
        public void ObjectsAndRoutesAreEditedWithUndoAndPastedUnderNewNames()
        {
            TestApp.Run(() =>
            {
                App.NewSong(null);
                var song = App.Song;
                // Counted before the rack is inserted, so the delete further down is checked
                // against the original count.
                int count = song.Objects.Count;
                song.InsertEmbeddedRack(new Rack());
                var host = song.Objects.OfType<RackHost>().Single();
                var route = AddRoute(song);
                // Retargets the route to the host's first MIDI target, which also sets the route's
                // TargetName to the host's name.
                song.EditRouteTarget(route, host, host.GetMidiTargets(false).First());
                Assert.Equal(host.Name, route.TargetName);

                // Renaming the target renames the route's target; undo puts both back
                var name = host.Name;
                // The route follows the rename. One undo step reverts both the rename and the
                // route's target name.
                song.RenameObject(host, "Keys");
                Assert.Equal("Keys", route.TargetName);
                song.UndoManager.Undo();
                Assert.Equal(name, route.TargetName);

                // Deleting with connections removes the route too; undo restores both
                song.DeleteObjects(new[] { song.Objects.IndexOf(host) }, true);
                Assert.Equal(count, song.Objects.Count);
                Assert.DoesNotContain(route, song.InputPorts.Routes);
                song.UndoManager.Undo();
                Assert.Contains(host, song.Objects);
                Assert.Contains(route, song.InputPorts.Routes);

                // Copy and paste: the copy gets a free name and position
                song.ImportObjects(song.ExportObjects(new[] { host }, true), -1);
                var copy = song.Objects.OfType<RackHost>().Last();
                Assert.NotEqual(host.Name, copy.Name);
                Assert.NotEqual(host.WiringPositionX, copy.WiringPositionX);
                song.MoveObject(song.Objects.IndexOf(copy), 0);
                Assert.Same(copy, song.Objects[0]);
                App.CloseSong();
            });
        }

        [Fact]
        public void RackOpenedAsSongIsLoadedOnceAndAutoSavedOnClose()
        {
            var file = Path.Combine(Folder, "Keys.obvolioRack");
            TestApp.Run(() =>
            {
                // A rack with the single state Bright, saved so it can be opened as a new song.
                var rack = new Rack();
                rack.InsertState("Bright", 0, null, false, false);
                rack.Save(file, true);

                // Opening wraps the rack in a host object of a fresh song and leaves nothing to
                // undo.
                Assert.True(App.OpenRackAsNewSong(file));
                var host = App.Song.Objects.OfType<RackHost>().Single();
                Assert.Equal(file, host.RackFile);
                Assert.Same(App.RackManager.Get<Rack>(file), host.Rack);
                Assert.Equal("Bright", host.Rack.CurrentState.Name);
                Assert.False(App.Song.UndoManager.CanUndo);

                // A second load shares the instance; the rack stays loaded until the last unload
                var again = App.RackManager.Load<Rack>(file, null);
                Assert.Same(host.Rack, again);
                App.RackManager.Unload(again);
                Assert.True(App.RackManager.IsLoaded(file));

                // The custom button is written to the file as "caption" when closing the song
                // saves the rack; the file is read after the Run.
                host.Rack.SetCustomButton(1, new Rack.CustomButtonInfo { title = "Next" });
                App.CloseSong();
                Assert.False(App.RackManager.IsLoaded(file));
            });
            Assert.Contains("\"caption\": \"Next\"", File.ReadAllText(file));
        }

        [Fact]
        public void StatesAreCreatedEditedWithUndoAndStepped()
        {
            TestApp.Run(() =>
            {
                App.NewSong(null);
                var song = App.Song;
                // Program numbers 1, 2 and 3. The third state clones Verse, so it shares Verse's
                // id.
                song.InsertState("Intro", 1, null, false, false);
                var verse = song.InsertState("Verse", 2, null, false, false);
                var clone = song.InsertState("Verse again", 3, verse, false, false);
                Assert.Equal(verse.id, clone.id);
            });
            // A clone is loaded interactively: a posted callback on the loop
            TestApp.Run(() =>
            {
                var song = App.Song;
                var intro = song.States[0];
                var clone = song.States[2];
                Assert.Same(clone, song.CurrentState);

                // Renames Intro to Opening and gives it program number 5; the undo brings back the
                // name Intro.
                song.EditState(intro, "Opening", 5, false);
                Assert.Same(intro, song.FindStateByProgramNumber(5));
                song.UndoManager.Undo();
                Assert.Equal("Intro", intro.Name);
                // Unlinking leaves neither state a clone
                var verse = song.States[1];
                // While a clone exists, Verse has a non-zero idNonLinked. Unlinking gives the
                // clone its own id and sets Verse's idNonLinked back to 0.
                Assert.NotEqual(0, verse.idNonLinked);
                song.UnlinkState(clone);
                Assert.NotEqual(verse.id, clone.id);
                Assert.Equal(0, verse.idNonLinked);
                // Moving the clone from index 2 to 0 makes it the state that "(first)" resolves
                // to.
                song.MoveState(2, 0);
                Assert.Same(clone, song.FindState("(first)"));
                // Deleting the clone leaves Intro and Verse.
                song.DeleteState(clone);
                Assert.Equal(2, song.States.Count);

                song.LoadFirstState(DelayLoadMode.Instant);
            });
            // Interactive loads run as posted callbacks on the loop
            TestApp.Run(() =>
            {
                var song = App.Song;
                Assert.Equal("Intro", song.CurrentState.Name);
                // Loads are posted, so the second call still steps from Intro: +1 reaches Verse
                // and returns true, while +2 would be index 2 of two states and returns false.
                Assert.True(song.NextState(1, DelayLoadMode.Instant, false));
                Assert.False(song.NextState(2, DelayLoadMode.Instant, false));
            });
            TestApp.Run(() =>
            {
                Assert.Equal("Verse", App.Song.CurrentState.Name);
                App.CloseSong();
            });
        }

        [Fact]
        public void StoppingTheEngineDisconnectsTheInputPorts()
        {
            TestApp.Run(() =>
            {
                App.NewSong(null);
                try
                {
                    // The routes of a new song's input ports are connected while the engine runs.
                    Assert.True(App.Song.InputPorts.RoutesConnected);
                    App.StopEngine();
                    Assert.False(App.Song.InputPorts.RoutesConnected);
                }
                finally
                {
                    // Starts the engine again and closes the song even if an assert failed, so
                    // later tests have a running engine.
                    App.StartEngine();
                    App.CloseSong();
                }
            });
        }

        [Fact]
        public void EngineStopsStartsRestartsAndResetAllReloadsTheState()
        {
            // Counters updated by the engine and application events; the same delegates are
            // removed at the end.
            int stops = 0, starts = 0, resets = 0, soundsOff = 0;
            Action stopped = () => stops++, started = () => starts++, reset = () => resets++, silenced = () => soundsOff++;
            TestApp.Run(() =>
            {
                App.Environment.DidStop += stopped;
                App.Environment.DidStart += started;
                App.ResetAll += reset;
                App.AllSoundsOff += silenced;
                App.StopEngine();
                Assert.False(App.Environment.IsStarted);
                App.StartEngine();
                Assert.True(App.Environment.IsStarted);
                Assert.Null(App.EngineStartError);
                // The restart finishes later, so starts is polled below, up to 100 × 20 ms.
                // Reading it through Run keeps the read on the application's loop.
                App.RestartEngine();
            });
            for (int i = 0; i < 100 && TestApp.Run(() => starts) < 2; i++)
                System.Threading.Thread.Sleep(20);
            // StopEngine and the restart's stop make 2 stops; StartEngine and the restart's start
            // make 2 starts.
            Assert.Equal((2, 2), (stops, starts));

            TestApp.Run(() =>
            {
                App.NewSong(null);
                var route = AddRoute(App.Song);
                App.Song.InsertState("Verse", 1, null, false, false);
                // 5 is set after the Verse state was inserted and never stored in it.
                route.Transpose = 5;
                // Reset-all loads the state again, dropping the 5, and raises ResetAll and
                // AllSoundsOff once each.
                App.FireResetAll();
                Assert.Equal(0, route.Transpose);
                Assert.Equal((1, 1), (resets, soundsOff));
                App.CloseSong();
                App.Environment.DidStop -= stopped;
                App.Environment.DidStart -= started;
                App.ResetAll -= reset;
                App.AllSoundsOff -= silenced;
            });
        }

        [Fact]
        public void DriverFailureStopsTheEngineOnceTheOutermostBlockEnds()
        {
            TestApp.Run(() =>
            {
                string error = null;
                // Keeps the original error hook to restore it; the replacement captures the
                // message.
                var showError = App.ShowError;
                App.ShowError = message => error = message;
                try
                {
                    // While the block is held, the engine's failure callback does not stop the
                    // engine.
                    App.BlockFailState(true);
                    App.Environment.Engine.FailedStopCallback();
                    Assert.True(App.Environment.IsStarted);
                    // Ending the block handles the deferred failure: the engine stops and the
                    // error says it "stopped responding".
                    App.BlockFailState(false);
                    Assert.False(App.Environment.IsStarted);
                    Assert.Contains("stopped responding", error);
                }
                finally
                {
                    App.ShowError = showError;
                    // Restarts the engine in finally, so a failed assert does not leave it stopped
                    // for later tests.
                    App.StartEngine();
                }
                Assert.True(App.Environment.IsStarted);
            });
        }

        [Fact]
        public void DelayedLoadsWaitForCompletionAndInstantLoadsArePosted()
        {
            var ran = new System.Collections.Generic.List<string>();
            TestApp.Run(() =>
            {
                // A delayed load waits for CompleteDelayLoad; an instant one is posted and runs
                // before the next Run, so nothing has run yet.
                App.DoDelayedLoad(DelayLoadMode.Delayed, DelayLoadKind.Song, "2: Next", () => ran.Add("delayed"));
                App.DoDelayedLoad(DelayLoadMode.Instant, DelayLoadKind.Song, "3: Other", () => ran.Add("instant"));
                Assert.Empty(ran);
            });
            TestApp.Run(() =>
            {
                Assert.Equal(new[] { "instant" }, ran);
                App.CompleteDelayLoad();
                Assert.Equal(new[] { "instant", "delayed" }, ran);
                App.DoDelayedLoad(DelayLoadMode.Delayed, DelayLoadKind.Song, "4: Cancelled", () => ran.Add("cancelled"));
                // Cancelling drops the pending load, so the CompleteDelayLoad after it runs
                // nothing and the count stays 2.
                App.CancelDelayLoad();
                App.CompleteDelayLoad();
                Assert.Equal(2, ran.Count);
            });
        }

        [Fact]
        public void BackgroundRackIsCreatedLoadedAndSortedLast()
        {
            TestApp.Run(() =>
            {
                // The background rack is created on first access, written to BackgroundRackFile,
                // and given SortOrder int.MaxValue so it sorts after every other rack.
                var rack = App.BackgroundRack;
                Assert.NotNull(rack);
                Assert.Equal(App.BackgroundRackFile, rack.FileName);
                Assert.True(File.Exists(rack.FileName));
                Assert.Equal(int.MaxValue, rack.SortOrder);
                Assert.True(App.RackManager.IsLoaded(rack.FileName));

                // Choosing another file swaps the racks; an empty choice is the default file again
                var other = Path.Combine(Folder, "Other Background.obvolioRack");
                // Setting another file creates that file and unloads the previous rack; null
                // brings back the default file.
                App.BackgroundRackFile = other;
                Assert.True(File.Exists(other));
                Assert.Equal(other, App.BackgroundRack.FileName);
                Assert.False(App.RackManager.IsLoaded(rack.FileName));
                App.BackgroundRackFile = null;
                Assert.Equal(rack.FileName, App.BackgroundRack.FileName);
                Assert.False(App.RackManager.IsLoaded(other));
            });
        }

        [Fact]
        public void SettingsAreBackedUpLoadedMigratedAndSaved()
        {
            // Settings live in one subfolder per version under this base folder; the newer one
            // starts empty, so the older one's files are copied in.
            var baseFolder = Path.Combine(Folder, "settings");
            var folder = Path.Combine(baseFolder, "Obvolio 4.0 (x64)");
            var settingsFile = Path.Combine(folder, "settings.json");
            // A first run of this version copies the settings of version 3
            var oldFolder = Path.Combine(baseFolder, "Obvolio 3.0 (x64)");
            Directory.CreateDirectory(oldFolder);
            File.WriteAllText(Path.Combine(oldFolder, "Old Background.obvolioRack"), "{}");
            // lastRunVersion 4.0.3100 gives the build number in the backup name
            // "settings.3100.json" checked below.
            File.WriteAllText(Path.Combine(oldFolder, "settings.json"), "{\"application\":{\"lastRunVersion\":\"4.0.3100\",\"wrapAtEndOfSetList\":true}}");
            // A control curve beside the program is found as a resource
            var curveFile = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "Stage Test.obvolioControlCurve");
            File.WriteAllText(curveFile, "{\"name\":\"Obvolio (Classic)\",\"points\":[{\"position\":0,\"scalar\":0},{\"position\":1,\"scalar\":1}]}");
            TestApp.Run(() =>
            {
                // The global binding targets belong to the first application asked: keep them TestApp's
                TestApp.App.GetBindingObjects().ToList();
                var app = new ObvolioApp();
                // Code that reads the global instance now sees the new application; finally
                // restores TestApp's and points the log file back at its settings folder.
                ObvolioApp.Instance = app;
                try
                {
                    Assert.True(app.Init(null, baseFolder));
                    Assert.True(File.Exists(Path.Combine(folder, "Old Background.obvolioRack")));
                    Assert.True(File.Exists(Path.Combine(folder, "settings.lastgood.json")));
                    Assert.True(File.Exists(Path.Combine(folder, "Old Settings", "settings.3100.json")));
                    Assert.Equal("Obvolio (Classic)", app.PrimaryGainControlCurve.Name);
                    // A name that matches no curve resolves to the primary gain curve.
                    Assert.Same(app.PrimaryGainControlCurve, app.ResolveControlCurve("Missing"));

                    app.LoadSettings();
                    Assert.True(app.WrapAtEndOfSetList);
                    // The copied settings report build 3100, so the migration turns the loopback
                    // ports on.
                    Assert.True(app.ShowLoopBackPorts);     // builds before 3209 show them
                    // The key names an output port's MIDI target; the saved file stores the patch
                    // list under its last part, "Synth".
                    Assert.True(app.SetPatchListFileName("OutputPortProvider.OutputPort.midiTarget.Synth", "Synth Patches.txt"));
                    app.SaveSettings();
                    var json = File.ReadAllText(settingsFile);
                    Assert.Contains("\"Synth\": \"Synth Patches.txt\"", json);
                    Assert.Contains("\"lastRunVersion\": \"" + Edition.FullVersion + "\"", json);
                    Assert.Contains("\"showLoopbackPorts\": true", json);

                    // A settings file that doesn't parse stops the start with a way out
                    File.WriteAllText(settingsFile, "{ broken");
                    // Init on the broken file throws InvalidOperationException, and its message
                    // names the last good backup to fall back to.
                    var x = Assert.Throws<InvalidOperationException>(() => new ObvolioApp().Init(null, baseFolder));
                    Assert.Contains("settings.lastgood.json", x.Message);
                }
                finally
                {
                    File.Delete(curveFile);
                    app.Close();
                    ObvolioApp.Instance = App;
                    Log.SetLogFileName(Path.Combine(App.SettingsFolder, "log.txt"));
                }
            });
        }

        // A song with a plugin (loaded on the stand-in from any file), states "A" and "B" and the given bindings
        static string WriteSong(string name, string bindings = "")
        {
            // The song refers to this file by its absolute path, escaped with
            // JsonConvert.ToString.
            var pluginFile = Path.Combine(Folder, "Synth.so");
            File.WriteAllBytes(pluginFile, new byte[] { 1 });
            var file = Path.Combine(Folder, name + ".obvolioSong");
            // Three objects (input ports, output ports and a plugin) and two states. The bindings
            // text is spliced in unchanged as JSON array items.
            File.WriteAllText(file, "{\"objects\":[{\"kind\":\"InputPortProvider\",\"name\":\"InputPort\",\"uniqueId\":1}," +
                "{\"kind\":\"OutputPortProvider\",\"name\":\"OutputPort\",\"uniqueId\":2}," +
                "{\"kind\":\"Plugin\",\"name\":\"Synth\",\"uniqueId\":3,\"pluginPath\":" + Newtonsoft.Json.JsonConvert.ToString(pluginFile) + "}]," +
                "\"states\":[{\"id\":1,\"name\":\"A\"},{\"id\":2,\"name\":\"B\"}],\"currentState\":\"A\",\"bindings\":[" + bindings + "]}");
            return file;
        }

        [Fact]
        public void OpeningTheOpenSongSwitchesItsStateAndAMissingFileGivesAnEmptySong()
        {
            var file = WriteSong("Reopened");
            TestApp.Run(() =>
            {
                Assert.True(App.OpenSong(file, null));
                var song = App.Song;
                Assert.Equal("A", song.CurrentState.Name);
                // Opening the file that is already open keeps the same Song instance and only
                // switches to state B.
                Assert.True(App.OpenSong(file, "B"));
                Assert.Same(song, App.Song);
                Assert.Equal("B", song.CurrentState.Name);

                string error = null;
                var showError = App.ShowError;
                App.ShowError = message => error = message;
                try
                {
                    // A missing file makes OpenSong return false and report through ShowError.
                    // App.Song is left as an empty song with no file name, and the earlier file is
                    // unloaded.
                    Assert.False(App.OpenSong(Path.Combine(Folder, "Missing.obvolioSong"), null));
                }
                finally
                {
                    App.ShowError = showError;
                }
                Assert.Contains("Failed to open song", error);
                Assert.Null(App.Song.FileName);
                Assert.False(App.RackManager.IsLoaded(file));
                App.CloseSong();
            });
        }

        [Fact]
        public void LoadingAStateFiresTheSongStateTriggers()
        {
            // Both bindings send a control change on channel 5 of the onscreen keyboard target.
            const string keyboard = "\"targetObject\":\"OutputPortProvider.OutputPort.midiTarget.Onscreen Keyboard\",\"targetBindingPointName\":\"Ch5\",\"targetMidiEventKind\":\"ControlChange\",";
            // Unloading a state sends controller 20 and loading one sends controller 21. Each
            // binding's targetRangeMax, 11 and 22, is the value that arrives.
            var file = WriteSong("Triggered",
                "{\"sourceObject\":\"global.states\",\"sourceBindingPointName\":\"triggerUnload\"," + keyboard + "\"targetParameter\":20,\"targetRangeMax\":11}," +
                "{\"sourceObject\":\"global.states\",\"sourceBindingPointName\":\"triggerLoad\"," + keyboard + "\"targetParameter\":21,\"targetRangeMax\":22}");
            var keys = TestApp.App.Environment.OnscreenKeyboardDevice;
            TestApp.Run(() =>
            {
                App.OpenSong(file, null);
                // Leaving A fires the unload trigger and entering B fires the load trigger.
                App.Song.LoadStateDirect(App.Song.States[1], LoadStateFlags.FireSongStateEvents);
            });
            // The MIDI arrives later, so controller 21 is polled until it reads 22, up to 100 × 10
            // ms.
            for (int i = 0; i < 100 && TestApp.Run(() => keys.cc(21, 5).Value) is not 22; i++)
                System.Threading.Thread.Sleep(10);
            TestApp.Run(() =>
            {
                Assert.Equal((11, 22), ((int)keys.cc(20, 5).Value, (int)keys.cc(21, 5).Value));
                App.CloseSong();
            });
        }

        [Fact]
        public void UnroutedPluginAudioPortsAreFoundAndRemoved()
        {
            var file = WriteSong("Trimmed");
            TestApp.Run(() =>
            {
                App.OpenSong(file, null);
                var song = App.Song;
                var plugin = song.Objects.OfType<Plugin>().Single();
                var output = plugin.AudioPorts.First(x => !x.IsInput);
                // Routes the plugin's first audio source to the output ports, so that output port
                // is in use.
                song.InsertRoute(plugin, new AudioRoute
                {
                    SourcePort = plugin.GetAudioSources(false).First(),
                    TargetKind = song.OutputPorts.Kind,
                    TargetName = song.OutputPorts.Name,
                    TargetPort = "Main Speakers",
                });
                // The predicate accepts every port; the result holds the ports that have no route,
                // which leaves out the routed output.
                var unused = RackTrimming.FindUnusedPorts(song, x => true);
                Assert.DoesNotContain(output, unused);
                Assert.NotEmpty(unused);
                RackTrimming.RemovePorts(unused);
                // After removal only the routed output port is left on the plugin.
                Assert.Equal(new[] { output.Name }, plugin.AudioPorts.Select(x => x.Name));
                App.CloseSong();
            });
        }

        [Fact]
        public void EachSongStateSelectsItsRackState()
        {
            var file = Path.Combine(Folder, "Scenes.obvolioRack");
            TestApp.Run(() =>
            {
                var rack = new Rack();
                rack.InsertState("Soft", 0, null, false, false);
                rack.InsertState("Bright", 0, null, false, false);
                rack.Save(file, true);

                App.NewSong(null);
                var song = App.Song;
                song.InsertRack(file);
                var host = song.Objects.OfType<RackHost>().Single();
                // The rack is set to Soft before any song state exists, so state A, inserted next,
                // takes Soft.
                host.Rack.LoadStateDirect(host.Rack.FindState("Soft"), LoadStateFlags.AutoSave);
                song.InsertState("A", 0, null, false, false);
                song.InsertState("B", 0, null, false, false);
                // An edit to the current song state is kept when the song leaves it
                host.Rack.LoadStateDirect(host.Rack.FindState("Bright"), LoadStateFlags.AutoSave);

                // With AutoSave, leaving B stores Bright for B before A's Soft is loaded into the
                // host and the rack.
                song.LoadStateDirect(song.FindState("A"), LoadStateFlags.AutoSave);
                Assert.Equal(("Soft", "Soft"), (host.RackState, host.Rack.CurrentState.Name));
                song.LoadStateDirect(song.FindState("B"), LoadStateFlags.AutoSave);
                Assert.Equal("Bright", host.Rack.CurrentState.Name);
                App.CloseSong();
            });
        }

        [Fact]
        public void LinkedClonesShareAllButTheirNonLinkedSettings()
        {
            // An application-wide default: a cloned MIDI route keeps only its transpose per state
            // and shares everything else. It is removed in finally.
            App.DefaultNonLinkedStateBehaviours["MidiRoute"] = MidiRoute.Behaviour.Transpose;
            try
            {
                MidiRoute route = null;
                TestApp.Run(() =>
                {
                    App.NewSong(null);
                    route = AddRoute(App.Song);
                    var verse = App.Song.InsertState("Verse", 0, null, false, false);
                    // Verse 2 clones Verse and becomes current; it is loaded by a posted callback,
                    // so it is checked in the next Run.
                    App.Song.InsertState("Verse 2", 0, verse, false, false);
                });
                TestApp.Run(() =>
                {
                    var song = App.Song;
                    Assert.Equal("Verse 2", song.CurrentState.Name);
                    route.Enabled = false;
                    route.Transpose = 5;
                    song.LoadStateDirect(song.States[0], LoadStateFlags.AutoSave);
                    // Enabled is shared by the clones, so it stays false in Verse, while Verse's
                    // own transpose of 0 comes back.
                    Assert.Equal((false, 0), (route.Enabled, route.Transpose));
                    song.LoadStateDirect(song.States[1], LoadStateFlags.AutoSave);
                    Assert.Equal((false, 5), (route.Enabled, route.Transpose));
                    App.CloseSong();
                });
            }
            finally
            {
                App.DefaultNonLinkedStateBehaviours.Remove("MidiRoute");
            }
        }

        [Fact]
        public void OldSongFilesHaveTheirTriggersMadeIntoBindingsAndTheirStatesLocked()
        {
            var file = Path.Combine(Folder, "Old Triggers.obvolioSong");
            // The older file has "autoSaveStates": false and a trigger whose stateManager turns it
            // on only in state 2. Loading converts it into a binding and locks every state.
            File.WriteAllText(file, "{\"objects\":[{\"kind\":\"InputPortProvider\",\"name\":\"InputPort\",\"uniqueId\":1}," +
                "{\"kind\":\"OutputPortProvider\",\"name\":\"OutputPort\",\"uniqueId\":2}]," +
                "\"states\":[{\"id\":1,\"name\":\"A\"},{\"id\":2,\"name\":\"B\"}],\"currentState\":\"A\",\"autoSaveStates\":false," +
                "\"triggers\":[{\"eventKind\":\"SongStateLoad\",\"enabled\":true,\"uniqueID\":1,\"action\":\"ControlChange\",\"controller\":7,\"controllerValue\":100," +
                "\"targetKind\":\"OutputPortProvider\",\"targetName\":\"OutputPort\",\"targetPort\":\"Onscreen Keyboard\",\"targetChannel\":3," +
                "\"stateManager\":{\"states\":{\"1\":{\"enabled\":false},\"2\":{\"enabled\":true,\"action\":\"ControlChange\",\"controller\":7,\"controllerValue\":100}}}}]}");
            TestApp.Run(() =>
            {
                App.OpenSong(file, null);
                var song = App.Song;
                Assert.True(song.States.All(x => x.Locked));
                var binding = song.Bindings.AllBindings.Single();
                Assert.Equal(("global.states", "OutputPortProvider.OutputPort.midiTarget.Onscreen Keyboard"), (binding.SourceObject, binding.TargetObject));
                // Loading state B fires the trigger that is on in that state. Controller 7 is then
                // polled until it reads 100.
                song.LoadStateDirect(song.States[1], LoadStateFlags.FireSongStateEvents);
            });
            for (int i = 0; i < 100 && TestApp.Run(() => App.Environment.OnscreenKeyboardDevice.cc(7, 4).Value) is not 100; i++)
                System.Threading.Thread.Sleep(10);
            TestApp.Run(() =>
            {
                Assert.Equal(100, App.Environment.OnscreenKeyboardDevice.cc(7, 4).Value);
                App.CloseSong();
            });
        }

        [Fact]
        public void ARackSharedByTwoPreloadedSongsIsLoadedOnceAndTakesEachSongsState()
        {
            var rackFile = Path.Combine(Folder, "Shared.obvolioRack");
            var setListFile = Path.Combine(Folder, "Shared.obvolioSetList");
            TestApp.Run(() =>
            {
                var rack = new Rack();
                rack.InsertState("Soft", 0, null, false, false);
                rack.InsertState("Bright", 0, null, false, false);
                rack.Save(rackFile, true);
                // The set list exists before the songs are made, so each saved song can be
                // appended to it.
                App.NewSetList(null);
                foreach (var state in new[] { "Soft", "Bright" })
                {
                    App.NewSong(null);
                    // Both songs insert the same rack file. Each gives the rack a different state,
                    // which its "Part" state then takes.
                    App.Song.InsertRack(rackFile);
                    var host = App.Song.Objects.OfType<RackHost>().Single();
                    host.Rack.LoadStateDirect(host.Rack.FindState(state), LoadStateFlags.AutoSave);
                    App.Song.InsertState("Part", 0, null, false, false);
                    App.SaveSong(Path.Combine(Folder, "Shared " + state + ".obvolioSong"));
                    App.SetList.InsertEntry(-1, new Obvolio.SetLists.SetListSong { SongFile = App.Song.FileName });
                }
                // The last song is closed before the list is saved and reopened with preload on.
                App.CloseSong();
                App.SaveSetList(setListFile);
                App.OpenSetList(setListFile);
                App.SetList.Preload = true;

                var songs = App.SetList.JustSongs;
                var shared = App.RackManager.Get<Rack>(rackFile);
                // Both preloaded songs' hosts hold the one Rack instance the rack manager keeps
                // for the file.
                Assert.All(songs, x => Assert.Same(shared, x.PreloadedSong.Objects.OfType<RackHost>().Single().Rack));
                // The order 0, 1, 0 checks that switching back applies the first song's state
                // again and makes the current song the owner of the rack's primary host.
                foreach (var i in new[] { 0, 1, 0 })
                {
                    App.SetList.LoadSongDirect(Obvolio.SetLists.SwitchSongReason.General, songs[i]);
                    Assert.Equal(i == 0 ? "Soft" : "Bright", shared.CurrentState.Name);
                    Assert.Same(App.Song, shared.PrimaryHost.Owner);
                }
                App.CloseSetList();
                App.CloseSong();
                // The rack stays loaded until both the list's preloaded songs and the current song
                // are closed.
                Assert.False(App.RackManager.IsLoaded(rackFile));
            });
        }

        [Fact]
        public void ALockedStateKeepsItsSettingsUntilSavedExplicitly()
        {
            TestApp.Run(() =>
            {
                App.NewSong(null);
                var song = App.Song;
                var route = AddRoute(song);
                var verse = song.InsertState("Verse", 0, null, false, false);
                var chorus = song.InsertState("Chorus", 0, null, false, false);
                // A locked state does not take changes when another state is loaded with AutoSave.
                song.LockState(verse, true);
                song.LoadStateDirect(verse, LoadStateFlags.AutoSave);

                route.Transpose = 4;
                song.LoadStateDirect(chorus, LoadStateFlags.AutoSave);
                // Leaving Verse did not store the 4, so coming back restores 0.
                song.LoadStateDirect(verse, LoadStateFlags.AutoSave);
                Assert.Equal(0, route.Transpose);

                route.Transpose = 4;
                // An explicit Save stores 4 even though the state is locked; resetting the current
                // state then drops the later 9.
                verse.Save();
                route.Transpose = 9;
                song.ResetCurrentState();
                Assert.Equal(4, route.Transpose);
                App.CloseSong();
            });
        }

        [Fact]
        public void ALoadedPrimaryViewIsKeptWhenTheSongIsSavedUnopened()
        {
            var file = WriteSong("Primary");
            // TrimEnd removes only the closing '}' after "bindings":[], and the primaryView
            // property is appended before a new closing brace.
            File.WriteAllText(file, File.ReadAllText(file).TrimEnd('}') + ",\"primaryView\":\"Synth\"}");
            var copy = Path.Combine(Folder, "PrimaryCopy.obvolioSong");
            TestApp.Run(() =>
            {
                // Loaded and saved by a Song object alone, without the application opening it; the
                // primary view must still be written to the copy.
                var song = new Song();
                song.Load(file);
                song.Save(copy, true);
            });
            Assert.Equal("Synth", (string)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(copy))["primaryView"]);
        }
    }
}
