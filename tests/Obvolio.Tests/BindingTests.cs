/*
 * Most tests write or save a song file whose "bindings" array holds hand-written binding JSON,
 * open it on the shared TestApp.App inside TestApp.Run, drive it with injected MIDI, transport
 * calls or web requests, and then poll with WaitFor until the bound effect shows. All tests share
 * one application, so the song is closed in a finally block, and app-wide state a test changes
 * (timer period, master gain, transport, event handlers) is put back there too. The song must be
 * opened before events are played, or the bindings under test don't exist yet.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Obvolio.Core;
using Obvolio.Ports;
using Obvolio.Racks;
using Xunit;

namespace Obvolio.Tests
{
    // Bindings of a song in the running application: MIDI controllers to plugin parameters, triggers
    public class BindingTests
    {
        /// <summary>
        /// A new folder name for each test run, so files from an earlier run are never read back.
        /// All tests in the class share it and keep apart by song name.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvolio-bindings-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one and points
        /// ObvolioApp.Instance at the one shared app.
        /// </summary>
        public BindingTests()
        {
            ObvolioApp.Instance = TestApp.App;
        }

        // A song with a plugin "Synth" (loaded on the engine stand-in from any file) and the given bindings
        internal static string WriteSong(string folder, string name, params string[] bindings)
        {
            // The plugin file only has to exist. Its one byte is never read by the test itself.
            Directory.CreateDirectory(folder);
            var pluginFile = Path.Combine(folder, "Synth.so");
            File.WriteAllBytes(pluginFile, new byte[] { 1 });
            var file = Path.Combine(folder, name + ".obvolioSong");
            // JsonConvert.ToString quotes and escapes the path, so backslashes in a Windows temp
            // path stay valid JSON. The three objects get uniqueIds 1 to 3. With no bindings the
            // array is written as "[]", and the text then ends in "]}", which the old-trigger test
            // relies on.
            File.WriteAllText(file, "{\"objects\":[{\"kind\":\"InputPortProvider\",\"name\":\"InputPort\",\"uniqueId\":1}," +
                "{\"kind\":\"OutputPortProvider\",\"name\":\"OutputPort\",\"uniqueId\":2}," +
                "{\"kind\":\"Plugin\",\"name\":\"Synth\",\"uniqueId\":3,\"pluginPath\":" + Newtonsoft.Json.JsonConvert.ToString(pluginFile) + "}]," +
                "\"bindings\":[" + string.Join(",", bindings) + "]}");
            return file;
        }

        // A song made and saved by the program's own code, with the given bindings
        static string SaveSong(string name, Action<Song> build, params string[] bindings)
        {
            var file = Path.Combine(Folder, name + ".obvolioSong");
            // The song is built and saved through TestApp.Run. The caller's bindings are added
            // only afterwards, by editing the saved JSON.
            TestApp.Run(() =>
            {
                Directory.CreateDirectory(Folder);
                var song = new Song();
                build(song);
                song.Save(file, true);
            });
            var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file));
            // This replaces whatever "bindings" value Save wrote with exactly the given entries,
            // and the file is rewritten through JObject.ToString.
            json["bindings"] = Newtonsoft.Json.Linq.JArray.Parse("[" + string.Join(",", bindings) + "]");
            File.WriteAllText(file, json.ToString());
            return file;
        }

        // Plays an event on the Main Keyboard environment port (into its loop input, ahead of its controller hook)
        internal static void PlayOnMainKeyboard(ObvolioApp app, MidiEvent e)
        {
            // First throws when the environment has no port named "Main Keyboard".
            var port = app.Environment.MidiInputPorts.First(x => x.Name == "Main Keyboard");
            app.Environment.MidiInjector.Inject(port.LoopMuxer, true, e);
        }

        internal static bool WaitFor(Func<bool> condition)
        {
            // Polls the condition through TestApp.Run up to 1000 times with 10 ms sleeps, so at
            // least about ten seconds. It then tests once more and returns that result. It never
            // throws on a timeout, so callers wrap it in Assert.True.
            for (int i = 0; i < 1000 && !TestApp.Run(condition); i++)
                Thread.Sleep(10);
            return TestApp.Run(condition);
        }

        [Fact]
        public void MidiControllerDrivesPluginParameter()
        {
            var app = TestApp.App;
            // Controller 7 on any channel ("omni") of the main keyboard drives parameter 2 of the
            // plugin.
            var file = WriteSong(Folder, "Controller",
                "{\"sourceObject\":\"InputPortProvider.InputPort.midiSource.Main Keyboard\",\"sourceBindingPointName\":\"omni\"," +
                "\"sourceMidiEventKind\":\"ControlChange\",\"sourceController\":7,\"targetObject\":\"plugin.Synth\",\"targetBindingPointName\":\"param2\"}");
            PluginParameter parameter = null;
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                parameter = app.Song.Objects.OfType<Plugin>().Single().PluginHost.ParameterById(2);
                // The binding has to be Active straight after the song opens, before any event is
                // played.
                Assert.Equal(BindingState.Active, app.Song.Bindings.AllBindings.Single().State);
                PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 7, 100));
            });
            try
            {
                // Value 100 maps to 100 / 127 ≈ 0.7874 on the parameter, checked to within 1e-4.
                Assert.True(WaitFor(() => Math.Abs(parameter.Value - 100 / 127.0) < 1e-4));
            }
            finally
            {
                TestApp.Run(() => app.CloseSong());
            }
        }

        [Fact]
        public void TransportPlayTriggersCustomTriggerWhichStartsCountdownTimer()
        {
            var app = TestApp.App;
            // This is a two-step chain. Transport play fires custom trigger 5 (targetParameter 5),
            // and the second binding listens for trigger 5 (sourceController 5) and starts the
            // countdown timer.
            var file = WriteSong(Folder, "Triggers",
                "{\"sourceObject\":\"global.transport\",\"sourceBindingPointName\":\"triggerPlay\"," +
                "\"targetObject\":\"global.triggers\",\"targetBindingPointName\":\"specificCustomEvent\",\"targetParameter\":5}",
                "{\"sourceObject\":\"global.triggers\",\"sourceBindingPointName\":\"triggerSpecificCustomEvent\",\"sourceController\":5," +
                "\"targetObject\":\"global.countdownTimer\",\"targetBindingPointName\":\"start\"}");
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                Assert.Equal(CountdownTimerState.Stopped, app.CountdownTimer.State);
                app.Environment.MasterTransport.Play();
            });
            try
            {
                Assert.True(WaitFor(() => app.CountdownTimer.State == CountdownTimerState.Running));
            }
            finally
            {
                // The transport and timer belong to the app, not the song, so they are stopped by
                // hand before closing.
                TestApp.Run(() =>
                {
                    app.Environment.MasterTransport.StopPlay();
                    app.CountdownTimer.Stop();
                    app.CloseSong();
                });
            }
        }

        /// <summary>
        /// Both fragments end in a comma, so they are pasted in front of the remaining keys of a
        /// binding object.
        /// </summary>
        const string MainKeyboard = "\"sourceObject\":\"InputPortProvider.InputPort.midiSource.Main Keyboard\",\"sourceBindingPointName\":\"omni\",";
        const string ToOnscreenKeyboard = "\"targetObject\":\"OutputPortProvider.OutputPort.midiTarget.Onscreen Keyboard\",";

        [Fact]
        public void MidiRemapAndParameterFeedbackReachTheOutputPort()
        {
            var app = TestApp.App;
            // The first binding remaps controller 20 to controller 21 on Ch3 of the on-screen
            // keyboard output. The second sends plugin parameter 4 out as controller 30 on Ch4.
            var file = WriteSong(Folder, "Feedback",
                "{" + MainKeyboard + "\"sourceMidiEventKind\":\"ControlChange\",\"sourceController\":20," +
                ToOnscreenKeyboard + "\"targetBindingPointName\":\"Ch3\",\"targetMidiEventKind\":\"ControlChange\",\"targetParameter\":21}",
                "{\"sourceObject\":\"plugin.Synth\",\"sourceBindingPointName\":\"param4\"," +
                ToOnscreenKeyboard + "\"targetBindingPointName\":\"Ch4\",\"targetMidiEventKind\":\"ControlChange\",\"targetParameter\":30}");
            var osk = app.Environment.OnscreenKeyboardDevice;
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 20, 77));
                var parameter = app.Song.Objects.OfType<Plugin>().Single().PluginHost.ParameterById(4);
                // The value is set and then FireChange is called, which is how this test makes the
                // parameter report a change for its param4 binding to send out.
                parameter.Value = 0.25;
                parameter.FireChange();
            });
            try
            {
                // The remapped controller keeps its value, 77.
                Assert.True(WaitFor(() => Equals(osk.cc(21, 3).Value, 77)));
                // 32 is the parameter value 0.25 × 127 = 31.75, rounded to a whole MIDI value.
                Assert.True(WaitFor(() => Equals(osk.cc(30, 4).Value, 32)));
            }
            finally
            {
                TestApp.Run(() => app.CloseSong());
            }
        }

        // A button (press and release) toggles a switch once; a program change (a source kind past the
        // mapping table's rows) selects a preset by program; a string source feeds a sys-ex target
        // (past its columns), and the song still opens with all of them bound
        [Fact]
        public void ButtonTogglesSwitchAndProgramChangeSelectsPreset()
        {
            var app = TestApp.App;
            // In the third binding the C# escapes \\\" become JSON \", so the stored
            // stringParameter reads SysExExpression:x"F0 7D" x"F7".
            var file = WriteSong(Folder, "Buttons",
                "{" + MainKeyboard + "\"sourceMidiEventKind\":\"ControlButton\",\"sourceController\":65,\"targetObject\":\"plugin.Synth\",\"targetBindingPointName\":\"bypass\"}",
                "{" + MainKeyboard + "\"sourceMidiEventKind\":\"ProgramChange\",\"sourceController\":-1,\"targetObject\":\"plugin.Synth\",\"targetBindingPointName\":\"selectPresetByProgram\"}",
                "{\"sourceObject\":\"plugin.Synth\",\"sourceBindingPointName\":\"name\"," + ToOnscreenKeyboard +
                "\"targetBindingPointName\":\"Ch1\",\"targetMidiEventKind\":\"SysEx\",\"stringParameter\":\"SysExExpression:x\\\"F0 7D\\\" x\\\"F7\\\"\"}");
            Plugin plugin = null;
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                Assert.Equal(new[] { BindingState.Active, BindingState.Active, BindingState.Active }, app.Song.Bindings.AllBindings.Select(b => b.State));
                plugin = app.Song.Objects.OfType<Plugin>().Single();
                Assert.False(plugin.AudioBypass);
                // Value 127 and then 0 is one press and one release, which should flip AudioBypass
                // from false to true exactly once.
                PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 65, 127));
                PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 65, 0));
                // Program change 3 on channel 0. The program binding uses sourceController -1.
                PlayOnMainKeyboard(app, MidiEvent.MakeProgramChange(0, 3));
            });
            try
            {
                Assert.True(WaitFor(() => plugin.SelectedProgram == 3));
                // AudioBypass is read once with no polling, after waiting for the program change
                // that was played after the button.
                Assert.True(TestApp.Run(() => plugin.AudioBypass));
            }
            finally
            {
                TestApp.Run(() => app.CloseSong());
            }
        }

        [Fact]
        public void CountdownTimerStateAndExpiryDriveTheirBindings()
        {
            var app = TestApp.App;
            var file = WriteSong(Folder, "Countdown",
                "{\"sourceObject\":\"global.countdownTimer\",\"sourceBindingPointName\":\"onExpired\"," +
                "\"targetObject\":\"global.transport\",\"targetBindingPointName\":\"play\"}",
                "{\"sourceObject\":\"global.countdownTimer\",\"sourceBindingPointName\":\"isRunning\"," + ToOnscreenKeyboard +
                "\"targetBindingPointName\":\"Ch2\",\"targetMidiEventKind\":\"ControlChange\",\"targetParameter\":50}");
            var osk = app.Environment.OnscreenKeyboardDevice;
            int period = 0;
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                // The app-wide period is saved here and restored in the finally block, because
                // other tests share the timer.
                period = app.CountdownTimer.Period;
                app.CountdownTimer.Period = 1;
                app.CountdownTimer.Start();
                Assert.Equal(TransportState.Stopped, app.Environment.MasterTransport.State);
            });
            try
            {
                // While the timer runs, the isRunning binding is expected to send 127. After it
                // expires it sends 0, checked last.
                Assert.True(WaitFor(() => Equals(osk.cc(50, 2).Value, 127)));
                // On expiry the onExpired binding starts the transport playing, and the timer's
                // own state is Expired.
                Assert.True(WaitFor(() => app.Environment.MasterTransport.State == TransportState.Playing));
                Assert.Equal(CountdownTimerState.Expired, TestApp.Run(() => app.CountdownTimer.State));
                Assert.True(WaitFor(() => Equals(osk.cc(50, 2).Value, 0)));
            }
            finally
            {
                TestApp.Run(() =>
                {
                    app.Environment.MasterTransport.StopPlay();
                    app.CountdownTimer.Stop();
                    app.CountdownTimer.Period = period;
                    app.CloseSong();
                });
            }
        }

        // A song saved with the old triggers opens with them upgraded to bindings
        [Fact]
        public void OldTransportTriggerIsUpgradedToABindingThatSendsItsController()
        {
            var app = TestApp.App;
            var file = WriteSong(Folder, "OldTriggers");
            // WriteSong with no bindings ends the text in "]}". TrimEnd drops that closing brace
            // so a "triggers" array can be added before a new one.
            File.WriteAllText(file, File.ReadAllText(file).TrimEnd('}') + ",\"triggers\":[{\"eventKind\":\"TransportPlay\",\"enabled\":true," +
                "\"action\":\"Controller\",\"controller\":22,\"controllerValue\":99,\"targetKind\":\"OutputPortProvider\"," +
                "\"targetName\":\"OutputPort\",\"targetPort\":\"Onscreen Keyboard\",\"targetChannel\":4}]}");
            var osk = app.Environment.OnscreenKeyboardDevice;
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                var binding = app.Song.Bindings.AllBindings.Single();
                // The old trigger's targetChannel 4 is expected to come out as target point Ch5,
                // one higher, and osk.cc(22, 5) is checked to match.
                Assert.Equal(("global.transport", "triggerPlay", "Ch5"), (binding.SourceObject, binding.SourceBindingPoint, binding.TargetBindingPoint));
                app.Environment.MasterTransport.Play();
            });
            try
            {
                Assert.True(WaitFor(() => Equals(osk.cc(22, 5).Value, 99)));
            }
            finally
            {
                TestApp.Run(() =>
                {
                    app.Environment.MasterTransport.StopPlay();
                    app.CloseSong();
                });
            }
        }

        // A condition turns a controller into a switch that fires a trigger once per crossing; a button
        // steps a parameter through a target sequence; a binding by slot reaches the song's first plugin;
        // a PC key press fires its binding
        [Fact]
        public void ConditionSequenceSlotAndKeyBindingsDriveThePlugin()
        {
            var app = TestApp.App;
            // Five bindings are used: a conditioned controller feeding custom trigger 9, trigger 9
            // stepping presets, a button stepping a sequence, a slot binding [0,0] to wet/dry, and
            // the F5 key to bypass.
            var file = WriteSong(Folder, "Modes",
                "{" + MainKeyboard + "\"sourceMidiEventKind\":\"ControlChange\",\"sourceController\":30,\"condition\":{\"op1\":\"GreaterThan\",\"operand1\":64}," +
                "\"targetObject\":\"global.triggers\",\"targetBindingPointName\":\"specificCustomEvent\",\"targetParameter\":9}",
                "{\"sourceObject\":\"global.triggers\",\"sourceBindingPointName\":\"triggerSpecificCustomEvent\",\"sourceController\":9,\"targetObject\":\"plugin.Synth\",\"targetBindingPointName\":\"nextPreset\"}",
                "{" + MainKeyboard + "\"sourceMidiEventKind\":\"ControlButton\",\"sourceController\":31,\"targetObject\":\"plugin.Synth\",\"targetBindingPointName\":\"param7\",\"targetSequence\":[0.25,0.75]}",
                "{" + MainKeyboard + "\"sourceMidiEventKind\":\"ControlChange\",\"sourceController\":32,\"targetObject\":\"global.indexedPlugin\",\"targetIndicies\":[0,0],\"targetBindingPointName\":\"wetDry\"}",
                "{\"sourceObject\":\"global.pckeyboard\",\"sourceBindingPointName\":\"keyPress\",\"sourceParameter\":\"F5\",\"targetObject\":\"plugin.Synth\",\"targetBindingPointName\":\"bypass\"}");
            Plugin plugin = null;
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                plugin = app.Song.Objects.OfType<Plugin>().Single();
                // With the condition "greater than 64", the values 100, 110, 10 and 120 cross
                // upward twice: at 100, and at 120 after dropping to 10. Staying above at 110
                // doesn't fire, so nextPreset runs twice and SelectedProgram should reach 2.
                foreach (var value in new[] { 100, 110, 10, 120 })
                    PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 30, value));
                // Three presses at 127 with no release in between step the sequence 0.25, 0.75,
                // 0.25, so parameter 7 ends at 0.25.
                for (int i = 0; i < 3; i++)
                    PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 31, 127));
                // Controller 32 with value 32 should set the first plugin's WetDryBalance to 32 /
                // 127 ≈ 0.252.
                PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 32, 32));
                // Fire returning true is asserted, so the F5 key press must find a binding to
                // fire.
                Assert.True(app.PCKeyboardBindings.Fire((int)Bindable.PCKeyboard.ID.KeyPress, Bindable.PCKeyboard.KEYINFO.Parse("F5").Token));
            });
            try
            {
                Assert.True(WaitFor(() => plugin.SelectedProgram == 2 && Math.Abs(plugin.WetDryBalance - 32 / 127f) < 1e-4));
                TestApp.Run(() =>
                {
                    Assert.Equal(0.25, plugin.PluginHost.ParameterById(7).Value, 4);
                    Assert.True(plugin.AudioBypass);
                });
            }
            finally
            {
                TestApp.Run(() => app.CloseSong());
            }
        }

        [Fact]
        public void CountdownTimerPeriodIsSavedWithTheSettings()
        {
            var app = TestApp.App;
            var settings = TestApp.Run(() =>
            {
                var period = app.CountdownTimer.Period;
                // The test saves with period 90, restores the period, reads the saved text, and
                // then saves again. The file ends up holding the old period, while the text read
                // in between still shows 90.
                app.CountdownTimer.Period = 90;
                app.SaveSettings();
                app.CountdownTimer.Period = period;
                var text = File.ReadAllText(app.SettingsFile);
                app.SaveSettings();
                return Newtonsoft.Json.Linq.JObject.Parse(text);
            });
            Assert.Equal(90, (int)settings["application"]["countdownTimer"]["period"]);
        }

        // A binding inserted into the open song is bound at once; undo unbinds it, redo binds it again and
        // renaming its target object keeps it bound
        [Fact]
        public void InsertedBindingIsBoundUndoRedoAndRenameKeepItInStep()
        {
            var app = TestApp.App;
            var file = WriteSong(Folder, "Manage");
            PluginParameter parameter = null;
            // Plays controller 40 with the given value and waits for parameter 1 to reach value /
            // 127. For example 50 gives about 0.3937.
            Func<int, bool> drives = value =>
            {
                TestApp.Run(() => PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 40, value)));
                return WaitFor(() => Math.Abs(parameter.Value - value / 127.0) < 1e-4);
            };
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                parameter = app.Song.Objects.OfType<Plugin>().Single().PluginHost.ParameterById(1);
                var binding = new Binding();
                // The binding is inserted empty at index -1 and filled in afterwards. The first
                // drives(100) then checks that it became bound from those property changes alone.
                app.Song.Bindings.InsertBinding(null, -1, binding);
                binding.SourceObject = "InputPortProvider.InputPort.midiSource.Main Keyboard";
                binding.SourceBindingPoint = "omni";
                binding.SourceMidiEventKind = MidiControllerEventKind.ControlChange;
                binding.SourceController = 40;
                binding.TargetObject = "plugin.Synth";
                binding.TargetBindingPoint = "param1";
            });
            try
            {
                Assert.True(drives(100));
                TestApp.Run(() =>
                {
                    // Undo runs until the binding list is empty or there is nothing left to undo.
                    while (app.Song.UndoManager.CanUndo && app.Song.Bindings.AllBindings.Any())
                        app.Song.UndoManager.Undo();
                    Assert.Empty(app.Song.Bindings.AllBindings);
                });
                TestApp.Run(() => PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 40, 20)));
                // A fixed sleep is used because no change is expected: the unbound controller 40
                // with value 20 must leave the parameter at 100 / 127.
                System.Threading.Thread.Sleep(100);
                Assert.Equal(100 / 127.0, TestApp.Run(() => parameter.Value), 4);
                // A single Redo has to succeed and bring the binding back, shown by drives(50).
                TestApp.Run(() => Assert.True(app.Song.UndoManager.Redo()));
                Assert.True(drives(50));

                // Renaming the plugin renames the binding's target, which stays bound
                TestApp.Run(() =>
                {
                    app.Song.RenameObject(app.Song.Objects.OfType<Plugin>().Single(), "Lead");
                    Assert.Equal("plugin.Lead", app.Song.Bindings.AllBindings.Single().TargetObject);
                });
                Assert.True(drives(90));
            }
            finally
            {
                TestApp.Run(() => app.CloseSong());
            }
        }

        // A full bidirectional binding from the on-screen keyboard's input drives a parameter and sends
        // the parameter's changes back out to the on-screen keyboard's output
        [Fact]
        public void BidirectionalBindingSendsParameterChangesBack()
        {
            var app = TestApp.App;
            // The source is the on-screen keyboard's own input on Ch1, and "Full" asks for the
            // parameter's changes to be sent back the same way.
            var file = WriteSong(Folder, "Bidi",
                "{\"sourceObject\":\"InputPortProvider.InputPort.midiSource.Onscreen Keyboard\",\"sourceBindingPointName\":\"Ch1\"," +
                "\"sourceMidiEventKind\":\"ControlChange\",\"sourceController\":33,\"targetObject\":\"plugin.Synth\",\"targetBindingPointName\":\"param6\",\"bidiBindingMode\":\"Full\"}");
            var osk = app.Environment.OnscreenKeyboardDevice;
            PluginParameter parameter = null;
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                Assert.Null(app.Song.Bindings.AllBindings.Single().BidiBindingError);
                parameter = app.Song.Objects.OfType<Plugin>().Single().PluginHost.ParameterById(6);
                // The event goes straight into the on-screen keyboard's injector, not through
                // PlayOnMainKeyboard. Value 127 should drive parameter 6 to 1.0.
                osk.Injector.Inject(MidiEvent.MakeController(0, 33, 127));
            });
            try
            {
                Assert.True(WaitFor(() => Math.Abs(parameter.Value - 1) < 1e-4));
                TestApp.Run(() =>
                {
                    parameter.Value = 32 / 127.0;
                    parameter.FireChange();
                });
                // Setting the parameter to 32 / 127 should send 32 back on controller 33.
                Assert.True(WaitFor(() => Equals(osk.cc(33, 1).Value, 32)));
            }
            finally
            {
                TestApp.Run(() => app.CloseSong());
            }
        }

        // A text expression of variables, sent as sys-ex built from an expression, reaches the output
        // port when bound
        [Fact]
        public void StringExpressionIsSentAsSysEx()
        {
            var app = TestApp.App;
            var file = WriteSong(Folder, "Display",
                "{\"sourceObject\":\"global.engine\",\"sourceBindingPointName\":\"stringExpression\",\"sourceParameter\":\"<$(SongTitle)>\"," + ToOnscreenKeyboard +
                "\"targetBindingPointName\":\"Ch1\",\"targetMidiEventKind\":\"SysEx\",\"stringParameter\":\"SysExExpression:x\\\"F0 7D\\\" value x\\\"F7\\\"\"}");
            var osk = app.Environment.OnscreenKeyboardDevice;
            // The handler adds to the queue while WaitFor reads it, so a ConcurrentQueue is used.
            // Events with null data are skipped.
            var received = new System.Collections.Concurrent.ConcurrentQueue<byte[]>();
            Action<MidiEvent> onEvent = e => { if (e.data != null) received.Enqueue(e.data); };
            // The handler is attached before the song opens so that a send happening as the song
            // opens is caught. It is removed in the finally block because the device outlives the
            // test.
            osk.MidiEventReceived += onEvent;
            try
            {
                TestApp.Run(() => app.OpenSong(file, null));
                // $(SongTitle) is expected to give "Display", the file name, so the message is F0
                // 7D, the ASCII bytes of "<Display>", and then F7.
                var expected = new byte[] { 0xF0, 0x7D }.Concat(System.Text.Encoding.ASCII.GetBytes("<Display>")).Concat(new byte[] { 0xF7 });
                Assert.True(WaitFor(() => received.Any(x => x.SequenceEqual(expected))));
            }
            finally
            {
                osk.MidiEventReceived -= onEvent;
                TestApp.Run(() => app.CloseSong());
            }
        }

        // A program change loads the song state with that program number
        [Fact]
        public void ProgramChangeLoadsTheStateWithThatProgram()
        {
            var app = TestApp.App;
            var file = WriteSong(Folder, "States",
                "{" + MainKeyboard + "\"sourceMidiEventKind\":\"ProgramChange\",\"sourceController\":-1,\"targetObject\":\"global.states\",\"targetBindingPointName\":\"loadStateByProgramInstant\"}");
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                // Verse is given program 3 and Chorus program 5. Chorus, the state inserted last,
                // is expected to be current.
                app.Song.InsertState("Verse", 3, null, false, false);
                app.Song.InsertState("Chorus", 5, null, false, false);
                Assert.Equal("Chorus", app.Song.CurrentState.Name);
                PlayOnMainKeyboard(app, MidiEvent.MakeProgramChange(0, 3));
            });
            try
            {
                Assert.True(WaitFor(() => app.Song.CurrentState.Name == "Verse"));
            }
            finally
            {
                TestApp.Run(() => app.CloseSong());
            }
        }

        // A controller drives the master output gain along the MIDI gain curve: full travel is the
        // curve's top, zero is silence
        [Fact]
        public void ControllerDrivesTheMasterOutputGainAlongTheGainCurve()
        {
            var app = TestApp.App;
            var file = WriteSong(Folder, "Gain",
                "{" + MainKeyboard + "\"sourceMidiEventKind\":\"ControlChange\",\"sourceController\":41,\"targetObject\":\"global.masterLevels\",\"targetBindingPointName\":\"outputGain\"}");
            float gain = 0, top = 0;
            TestApp.Run(() =>
            {
                gain = app.Environment.MasterOutputGain;
                // The expected top gain is read from the app's MIDI gain curve at position 1,
                // before the song opens.
                top = (float)app.MidiGainControlCurve.PositionToScalar(1);
                app.OpenSong(file, null);
                PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 41, 127));
            });
            try
            {
                Assert.True(WaitFor(() => Math.Abs(app.Environment.MasterOutputGain - top) < 1e-4));
                TestApp.Run(() => PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 41, 0)));
                // Controller value 0 must give a gain of exactly 0, so it is compared without a
                // tolerance.
                Assert.True(WaitFor(() => app.Environment.MasterOutputGain == 0));
            }
            finally
            {
                TestApp.Run(() =>
                {
                    app.CloseSong();
                    // The master gain belongs to the environment, so it is put back after the song
                    // closes.
                    app.Environment.MasterOutputGain = gain;
                });
            }
        }

        // A button toggles the transport between playing and paused, its playing state goes out as
        // on/off, and a controller spreads over a rack's states
        [Fact]
        public void ButtonTogglesTransportPlayingGoesOutOnOffAndControllerSelectsRackStateScaled()
        {
            var app = TestApp.App;
            // SaveSong is used here because the embedded rack and its states are built by the
            // program's own code. Passing States.Count appends A, B and C in that order.
            var file = SaveSong("Toggles", song =>
            {
                song.InsertEmbeddedRack(new Rack());
                var states = song.Objects.OfType<RackHost>().Single().Rack;
                foreach (var name in new[] { "A", "B", "C" })
                    states.InsertState(name, states.States.Count, null, false, false);
            },
                "{" + MainKeyboard + "\"sourceMidiEventKind\":\"ControlButton\",\"sourceController\":66,\"targetObject\":\"global.transport\",\"targetBindingPointName\":\"playPause\"}",
                "{\"sourceObject\":\"global.transport\",\"sourceBindingPointName\":\"playing\"," + ToOnscreenKeyboard +
                "\"targetBindingPointName\":\"Ch3\",\"targetMidiEventKind\":\"ControlChange\",\"targetParameter\":52}",
                "{" + MainKeyboard + "\"sourceMidiEventKind\":\"ControlChange\",\"sourceController\":67,\"targetObject\":\"rackhost.Rack 1\",\"targetBindingPointName\":\"selectStateScaled\"}");
            var osk = app.Environment.OnscreenKeyboardDevice;
            Rack rack = null;
            Action<int, int> press = (cc, value) => TestApp.Run(() => PlayOnMainKeyboard(app, MidiEvent.MakeController(0, cc, value)));
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                rack = app.Song.Objects.OfType<RackHost>().Single().Rack;
            });
            try
            {
                // Each press and release pair toggles the transport: the first pair to Playing
                // (sent out as 127), the second to Paused (sent out as 0).
                press(66, 127);
                press(66, 0);
                Assert.True(WaitFor(() => app.Environment.MasterTransport.State == TransportState.Playing && Equals(osk.cc(52, 3).Value, 127)));
                press(66, 127);
                press(66, 0);
                Assert.True(WaitFor(() => app.Environment.MasterTransport.State == TransportState.Paused && Equals(osk.cc(52, 3).Value, 0)));
                // With three states, value 0 should select the first (A) and 64, near the middle
                // of 0 to 127, the second (B).
                press(67, 0);
                Assert.True(WaitFor(() => rack.CurrentState?.Name == "A"));
                press(67, 64);
                Assert.True(WaitFor(() => rack.CurrentState?.Name == "B"));
            }
            finally
            {
                TestApp.Run(() =>
                {
                    app.Environment.MasterTransport.StopPlay();
                    app.CloseSong();
                });
            }
        }

        // A continuous controller switches an on/off target on and off
        [Fact]
        public void ControllerSwitchesAnOnOffTargetOnAndOff()
        {
            var app = TestApp.App;
            // Controller 17 drives the on/off bypass: 127 turns it on and 0 turns it off.
            var file = WriteSong(Folder, "Switch",
                "{" + MainKeyboard + "\"sourceMidiEventKind\":\"ControlChange\",\"sourceController\":17,\"targetObject\":\"plugin.Synth\",\"targetBindingPointName\":\"bypass\"}");
            Plugin plugin = null;
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                plugin = app.Song.Objects.OfType<Plugin>().Single();
                PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 17, 127));
            });
            try
            {
                Assert.True(WaitFor(() => plugin.AudioBypass));
                TestApp.Run(() => PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 17, 0)));
                Assert.True(WaitFor(() => !plugin.AudioBypass));
            }
            finally
            {
                TestApp.Run(() => app.CloseSong());
            }
        }

        // A note plays a media player, whose play point has no value to toggle from
        [Fact]
        public void NotePlaysTheMediaPlayer()
        {
            var app = TestApp.App;
            var file = SaveSong("Media", song =>
            {
                var wav = Path.Combine(Folder, "Backing.wav");
                File.WriteAllText(wav, "stand-in audio");
                // The player gets its default ports before it is added to the song, and one file
                // is selected at index 0.
                var p = new MediaPlayer { Name = "Player" };
                p.CreateDefaultPorts();
                song.Objects.Add(p);
                p.AddFiles(new[] { new MediaFile { Name = "Backing", FileName = wav } });
                p.SelectedFileIndex = 0;
            },
                "{" + MainKeyboard + "\"sourceMidiEventKind\":\"Note\",\"sourceController\":60,\"targetObject\":\"mediaPlayer.Player\",\"targetBindingPointName\":\"play\"}");
            MediaPlayer player = null;
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                player = app.Song.Objects.OfType<MediaPlayer>().Single();
                // Note 60 with velocity 100 on channel 0 should start playback.
                PlayOnMainKeyboard(app, MidiEvent.MakeNoteOn(0, 60, 100));
            });
            try
            {
                Assert.True(WaitFor(() => player.TransportState == TransportState.Playing));
            }
            finally
            {
                TestApp.Run(() =>
                {
                    // The player is stopped before the song closes.
                    player.StopPlay();
                    app.CloseSong();
                });
            }
        }

        // Over the web a program-kind point takes its integer and gives it back
        [Fact]
        public void ProgramPointIsInvokedAndQueriedOverTheWeb()
        {
            var app = TestApp.App;
            var file = WriteSong(Folder, "WebProgram");
            Plugin plugin = null;
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                plugin = app.Song.Objects.OfType<Plugin>().Single();
            });
            try
            {
                // The request names a point through global.indexedPlugin with indicies [0,0] and
                // passes value 2. A 200 code is required before the program change is waited for.
                Assert.Equal(200, WebRemoteTests.Post("/api/bindings/invoke", "{\"name\":\"global.indexedPlugin.selectPresetByProgram\",\"indicies\":[0,0],\"value\":2}").Code);
                Assert.True(WaitFor(() => plugin.SelectedProgram == 2));
                var body = WebRemoteTests.Post("/api/bindings/query", "{\"name\":\"global.indexedPlugin.selectedPresetIndex\",\"indicies\":[0,0]}").Body;
                // The query reply's "value" field must give back the program just set, 2.
                Assert.Equal(2, System.Text.Json.JsonDocument.Parse(body).RootElement.GetProperty("value").GetInt32());
            }
            finally
            {
                TestApp.Run(() => app.CloseSong());
            }
        }
    }
}
