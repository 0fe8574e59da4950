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
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvolio-bindings-" + Guid.NewGuid().ToString("N"));

        public BindingTests()
        {
            ObvolioApp.Instance = TestApp.App;
        }

        // A song with a plugin "Synth" (loaded on the engine stand-in from any file) and the given bindings
        internal static string WriteSong(string folder, string name, params string[] bindings)
        {
            Directory.CreateDirectory(folder);
            var pluginFile = Path.Combine(folder, "Synth.so");
            File.WriteAllBytes(pluginFile, new byte[] { 1 });
            var file = Path.Combine(folder, name + ".obvolioSong");
            File.WriteAllText(file, "{\"objects\":[{\"kind\":\"InputPortProvider\",\"name\":\"InputPort\",\"uniqueId\":1}," +
                "{\"kind\":\"OutputPortProvider\",\"name\":\"OutputPort\",\"uniqueId\":2}," +
                "{\"kind\":\"Plugin\",\"name\":\"Synth\",\"uniqueId\":3,\"pluginPath\":" + Newtonsoft.Json.JsonConvert.ToString(pluginFile) + "}]," +
                "\"bindings\":[" + string.Join(",", bindings) + "]}");
            return file;
        }

        // Plays an event on the Main Keyboard environment port (into its loop input, ahead of its controller hook)
        internal static void PlayOnMainKeyboard(ObvolioApp app, MidiEvent e)
        {
            var port = (EnvironmentMidiInputPort)app.Environment.MidiInputPorts.First(x => x.Name == "Main Keyboard");
            app.Environment.MidiInjector.Inject(port.LoopMuxer, true, e);
        }

        internal static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !TestApp.Run(condition); i++)
                Thread.Sleep(10);
            return TestApp.Run(condition);
        }

        [Fact]
        public void MidiControllerDrivesPluginParameter()
        {
            var app = TestApp.App;
            var file = WriteSong(Folder, "Controller",
                "{\"sourceObject\":\"InputPortProvider.InputPort.midiSource.Main Keyboard\",\"sourceBindingPointName\":\"omni\"," +
                "\"sourceMidiEventKind\":\"ControlChange\",\"sourceController\":7,\"targetObject\":\"plugin.Synth\",\"targetBindingPointName\":\"param2\"}");
            PluginParameter parameter = null;
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                parameter = app.Song.Objects.OfType<Plugin>().Single().PluginHost.ParameterById(2);
                Assert.Equal(BindingState.Active, app.Song.Bindings.AllBindings.Single().State);
                PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 7, 100));
            });
            try
            {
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
                TestApp.Run(() =>
                {
                    app.Environment.MasterTransport.StopPlay();
                    app.CountdownTimer.Stop();
                    app.CloseSong();
                });
            }
        }

        [Fact]
        public void Explore()
        {
            var app = TestApp.App;
            const string kb = "\"sourceObject\":\"InputPortProvider.InputPort.midiSource.Main Keyboard\",\"sourceBindingPointName\":\"omni\",";
            var file = WriteSong(Folder, "Explore",
                "{" + kb + "\"sourceMidiEventKind\":\"ControlChange\",\"sourceController\":20,\"targetObject\":\"OutputPortProvider.OutputPort.midiTarget.Onscreen Keyboard\",\"targetBindingPointName\":\"Ch3\",\"targetMidiEventKind\":\"ControlChange\",\"targetParameter\":21}",
                "{\"sourceObject\":\"plugin.Synth\",\"sourceBindingPointName\":\"param4\",\"targetObject\":\"OutputPortProvider.OutputPort.midiTarget.Onscreen Keyboard\",\"targetBindingPointName\":\"Ch4\",\"targetMidiEventKind\":\"ControlChange\",\"targetParameter\":30}",
                "{" + kb + "\"sourceMidiEventKind\":\"ControlButton\",\"sourceController\":64,\"targetObject\":\"global.metronome\",\"targetBindingPointName\":\"tapTempoDirect\"}",
                "{" + kb + "\"sourceMidiEventKind\":\"ControlButton\",\"sourceController\":65,\"targetObject\":\"plugin.Synth\",\"targetBindingPointName\":\"bypass\"}",
                "{" + kb + "\"sourceMidiEventKind\":\"ControlChange\",\"sourceController\":66,\"controllerEncoding\":\"RelativeMode1\",\"targetObject\":\"plugin.Synth\",\"targetBindingPointName\":\"param5\"}",
                "{" + kb + "\"sourceMidiEventKind\":\"ControlChange\",\"sourceController\":67,\"targetObject\":\"global.metronome\",\"targetBindingPointName\":\"tempo\"}"
                );
            string info = TestApp.Run(() =>
            {
                app.DebugFlags |= DebugFlags.TraceBindings;
                app.OpenSong(file, null);
                var s = string.Join(",", app.Song.Bindings.AllBindings.Select(b => b.State + ":" + b.MappingKind));
                var ph = app.Song.Objects.OfType<Plugin>().Single().PluginHost;
                s += " p5=" + ph.ParameterById(5).Value;
                PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 20, 77));
                s += " osk30a=" + app.Environment.OnscreenKeyboardDevice.cc(30, 4).Value + " p4=" + ph.ParameterById(4).Value + " src=" + app.Song.Bindings.AllBindings.ElementAt(1).GetSourceValue();
                app.Song.Bindings.AllBindings.ElementAt(1).Rebind();
                s += " osk30b=" + app.Environment.OnscreenKeyboardDevice.cc(30, 4).Value;
                ph.ParameterById(4).Value = 0.25;
                ph.ParameterById(4).FireChange();
                for (int i = 0; i < 4; i++)
                    PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 64, 127, (uint)(1000 + 400 * i)));
                PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 65, 127));
                PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 65, 0));
                PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 66, 1));
                PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 66, 1));
                return s;
            });
            Thread.Sleep(500);
            info += TestApp.Run(() =>
            {
                var osk = app.Environment.OnscreenKeyboardDevice;
                var pl = app.Song.Objects.OfType<Plugin>().Single();
                var s = " osk21=" + osk.cc(21, 3).Value + " osk30=" + osk.cc(30, 4).Value + " tempo=" + app.Song.Metronome.Tempo + " bypass=" + pl.AudioBypass + " p5=" + pl.PluginHost.ParameterById(5).Value;
                PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 67, 127));
                return s;
            });
            Thread.Sleep(300);
            info += TestApp.Run(() => " tempo2=" + app.Song.Metronome.Tempo);
            TestApp.Run(() => app.CloseSong());
            File.WriteAllText("/tmp/h/out4.txt", info);
        }

        [Fact]
        public void Explore2()
        {
            var app = TestApp.App;
            const string kb = "\"sourceObject\":\"InputPortProvider.InputPort.midiSource.Main Keyboard\",\"sourceBindingPointName\":\"omni\",";
            var file = WriteSong(Folder, "Explore2",
                "{" + kb + "\"sourceMidiEventKind\":\"ProgramChange\",\"sourceController\":-1,\"targetObject\":\"global.states\",\"targetBindingPointName\":\"loadStateByProgramInstant\"}",
                "{\"sourceObject\":\"plugin.Synth\",\"sourceBindingPointName\":\"name\",\"targetObject\":\"OutputPortProvider.OutputPort.midiTarget.Onscreen Keyboard\",\"targetBindingPointName\":\"Ch4\",\"targetMidiEventKind\":\"SysEx\",\"stringParameter\":\"SysExExpression:x'F0 01' x'F7'\"}",
                "{" + kb + "\"sourceMidiEventKind\":\"PitchBend\",\"targetObject\":\"plugin.Synth\",\"targetBindingPointName\":\"param6\"}"
                );
            string info = "";
            try {
            info = TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                var s = "song=" + (app.Song != null) + " " + string.Join(",", app.Song.Bindings.AllBindings.Select(b => b.State.ToString()));
                foreach (var b in app.Song.Bindings.AllBindings) { try { s += " " + b.MappingKind; } catch (Exception x) { s += " MK:" + x.GetType().Name; } }
                s += " n=" + app.Song.Bindings.AllBindings.Count();
                return s;
            });
            } catch (Exception x) { info += x.ToString(); }
            TestApp.Run(() => app.CloseSong());
            File.WriteAllText("/tmp/h/out5.txt", info);
        }

        [Fact]
        public void Explore3()
        {
            var app = TestApp.App;
            var file = WriteSong(Folder, "Explore3");
            var info = TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                var sb = new System.Text.StringBuilder();
                foreach (var c in app.Song.GetBindableObjects(false))
                {
                    IBindable inst = null;
                    try { inst = c.CreateInstance(c.GetIndexCount() == 0 ? null : new object[] { 0 }); } catch (Exception x) { sb.AppendLine(c.Name + " inst " + x.GetType().Name); continue; }
                    if (inst == null) continue;
                    foreach (var bp in inst.GetBindingPoints(true, true))
                    {
                        if (bp.Kind == BindingPointKind.Float || bp.Kind == BindingPointKind.Integer)
                        {
                            try { var r = ((IBindableValue)inst).GetBindableRange(bp.Id); }
                            catch (Exception x) { sb.AppendLine(c.Name + "." + bp.UniqueName + " " + x.GetType().Name + " " + x.Message); }
                        }
                    }
                }
                app.CloseSong();
                return sb.ToString();
            });
            File.WriteAllText("/tmp/h/out6.txt", info);
        }
    }
}
