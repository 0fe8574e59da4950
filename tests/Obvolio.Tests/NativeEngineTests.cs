/*
 * Exercises the Obvolio.Core engine wrappers directly, without the application: engine start and
 * stop, the transport, plugin parameters and the JSON form of MIDI filters. MIDI goes from a
 * MidiInjector through routers, hooks and recorders to a MidiMonitor callback, each stage
 * connected by setting the next one's MidiSource. Each test builds its own objects, with
 * StartEngine and TempPath as the shared helpers. The tests that start an engine stop it at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Obvolio.Core;
using Topten.JsonKit;
using Xunit;

namespace Obvolio.Tests
{
    /// <summary>
    /// The engine wrappers of Obvolio.Core on the engine stand-in (stubs/ObvolioCore).
    /// </summary>
    public class NativeEngineTests
    {
        /// <summary>
        /// The audio driver is set first, then WillStart is called, then Start; the tests that need
        /// a running engine use this order.
        /// </summary>
        static CoreEngine StartEngine()
        {
            var engine = new CoreEngine();
            engine.AudioDriver = new AudioDriver(engine, new AudioDriverSpec(AudioDriverType.WASAPIOut, "stand-in", "Stand-in Audio"));
            engine.WillStart();
            engine.Start();
            return engine;
        }

        static string TempPath(string name)
        {
            // A new GUID folder for each call means no two tests, or two runs, write to the same
            // file.
            var dir = Path.Combine(Path.GetTempPath(), "obvolio-native-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        [Fact]
        public void EngineStartsAndStops()
        {
            var engine = StartEngine();
            // The sleep gives the audio thread time to be called at least once. Stop is expected
            // to reset the count to zero.
            Thread.Sleep(30);
            Assert.True(engine.AudioThreadCallCount > 0);

            engine.Stop();
            Assert.Equal(0, engine.AudioThreadCallCount);
        }

        [Fact]
        public void TransportPlaysWithAdvancingPositionThenStops()
        {
            var sequencer = new MetronomeSequencer();
            sequencer.Tempo = 90;
            sequencer.SetTimeSignature(3, 4);
            var transport = sequencer.Transport;

            transport.Play();
            var first = transport.Position;
            Thread.Sleep(50);
            var ti = transport.TimeInfo;
            Assert.Equal(TransportState.Playing, transport.State);
            // nativePosition read 50 ms after Play must be past the position read right after it.
            // Tempo and time signature read back through TimeInfo.
            Assert.True(ti.nativePosition > first);
            Assert.Equal(90, ti.tempo);
            Assert.Equal(3, ti.timeSigNumerator);

            transport.StopPlay();
            Assert.Equal(TransportState.Stopped, transport.State);
            // StopPlay also returns the position to 0.
            Assert.Equal(0, transport.Position);
        }

        [Fact]
        public void PluginHostLoadsFileAndParameterReadsBack()
        {
            var file = TempPath("Stand Plugin.so");
            // The plugin file holds a single byte and is still accepted by PluginHost. A path that
            // does not exist throws InvalidOperationException.
            File.WriteAllBytes(file, new byte[] { 1 });
            var host = new PluginHost(file, 0);
            var parameter = host.ParameterByIndex(2);

            parameter.Value = 0.25;

            Assert.Equal(0.25, parameter.Value);
            Assert.Throws<InvalidOperationException>(() => new PluginHost(file + ".missing", 0));
        }

        [Fact]
        public void InjectedMidiReachesMonitor()
        {
            var injector = new MidiInjector();
            var monitor = new MidiMonitor();
            var received = new List<MidiEvent>();
            monitor.Callback = e => received.Add(e);
            monitor.MidiSource = injector;

            // The assertion follows Inject without any wait, so delivery is expected before Inject
            // returns.
            injector.Inject(MidiEvent.MakeNoteOn(2, 60, 100));

            var note = Assert.Single(received);
            // 0x92 is the MIDI note-on status 0x90 plus channel 2.
            Assert.Equal(0x92, note.b1);
            Assert.Equal(60, note.b2);
        }

        [Fact]
        public void RouterEntryMovedThenAnotherRemovedStillRoutes()
        {
            var injector = new MidiInjector();
            var router = new MidiRouter();
            router.MidiSource = injector;
            var kept = new MidiRouterEntry();
            router.Entries.Add(kept);
            router.Entries.Add(new MidiRouterEntry());
            var monitor = new MidiMonitor();
            var received = new List<MidiEvent>();
            monitor.Callback = e => received.Add(e);
            monitor.MidiSource = kept;

            // kept starts at index 0. Move(0, 1) puts it at index 1, and RemoveAt(0) then removes
            // the other entry, so routing must follow the entry object and not its former index.
            router.Entries.Move(0, 1);
            router.Entries.RemoveAt(0);
            injector.Inject(MidiEvent.MakeNoteOn(0, 60, 100));

            Assert.Equal(60, Assert.Single(received).b2);
        }

        [Fact]
        public void ControllerHookEntryTakesAndSuppressesItsController()
        {
            var injector = new MidiInjector();
            var hook = new MidiControllerHook();
            hook.MidiSource = injector;
            var monitor = new MidiMonitor();
            var passed = new List<MidiEvent>();
            monitor.Callback = e => passed.Add(e);
            monitor.MidiSource = hook;
            var hooked = new List<MidiControllerEvent>();
            hook.Entries.Add(new MidiControllerHookEntry()
            {
                Kind = MidiControllerEventKind.Controller,
                Controller = 7,
                RoutingMode = MidiHookRoutingMode.Suppress,
                Callback = e => hooked.Add(e),
            });

            // Controller 7 matches the hook entry: in Suppress mode it goes to the callback only.
            // Controller 10 matches nothing and passes on to the monitor.
            injector.Inject(MidiEvent.MakeController(0, 7, 99));
            injector.Inject(MidiEvent.MakeController(0, 10, 64));

            Assert.Equal(99, Assert.Single(hooked).Value);
            Assert.Equal(10, Assert.Single(passed).b2);
        }

        [Fact]
        public void RecorderRecordsAndSavesMidiFile()
        {
            var engine = StartEngine();
            var injector = new MidiInjector();
            var hook = new MidiRecorderHook() { MidiSource = injector };
            var recorder = new MidiRecorder();
            recorder.Inputs.Add(hook);
            var controller = new RecorderController();
            controller.Recorders.Add(recorder);
            var group = new ExecutionGroup(null);
            controller.Group = group;
            // The group is started on the running engine before recording, so the recorder has an
            // engine behind it.
            group.Start(engine);
            var states = new List<bool>();
            controller.RecordingStarted += () => states.Add(true);
            controller.RecordingStopped += () => states.Add(false);

            controller.StartRecording();
            injector.Inject(MidiEvent.MakeNoteOn(0, 64, 90));
            // The wait gives the take a length above zero.
            Thread.Sleep(30);
            controller.StopRecording();
            var file = TempPath("Take 1");
            // The name is given without an extension; the file is read back as "Take 1.mid".
            controller.SaveRecording(file);

            Assert.Equal(new[] { true, false }, states);
            Assert.True(controller.RecordingLength > 0);
            var bytes = File.ReadAllBytes(file + ".mid");
            Assert.Equal("MThd", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
            // Every three-byte window is searched for the injected note-on: channel 0 gives status
            // 0x90, note 64, velocity 90. Length - 2 keeps i + 2 in range.
            Assert.Contains(Enumerable.Range(0, bytes.Length - 2), i => bytes[i] == 0x90 && bytes[i + 1] == 64 && bytes[i + 2] == 90);
            engine.Stop();
        }

        [Fact]
        public void MidiFilterItemsRoundTripThroughJson()
        {
            var filter = new MidiFilter();
            filter.Items.Add(new MidiFilterItemTranspose() { Transpose = 5 });
            filter.Items.Add(new MidiFilterItemButtonBank() { BankAControllers = "20-27" });
            filter.Items.Add(new MidiFilterItemChannelMap());

            // The round trip must keep each item's concrete type, not only the base type, so the
            // types are compared item by item.
            var copy = Json.Parse<MidiFilter>(Json.Format(filter));

            Assert.Equal(new[] { typeof(MidiFilterItemTranspose), typeof(MidiFilterItemButtonBank), typeof(MidiFilterItemChannelMap) },
                copy.Items.Select(x => x.GetType()));
            Assert.Equal(5, ((MidiFilterItemTranspose)copy.Items[0]).Transpose);
            Assert.Equal("20-27", ((MidiFilterItemButtonBank)copy.Items[1]).BankAControllers);
        }
    }
}
