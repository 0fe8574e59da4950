/*
 * Tests for the audio and MIDI environment: its default ports, starting and stopping the engine,
 * driver channel mapping, resolving and monitoring variables, JSON settings and the plugin scan
 * database. CreateEnvironment builds the usual setup for most tests, and each test wraps its
 * environment in a using block so it is disposed even when an assert fails. After Start, the tests
 * read what the engine reports, such as driver channels, mixers and devices, and check it against
 * the port configuration they set up.
 */
using System;
using System.IO;
using System.Linq;
using Obvolio.Core;
using Obvolio.Plugins;
using Topten.JsonKit;
using Xunit;

namespace Obvolio.Tests
{
    // Runs on the engine stand-in (stubs/ObvolioCore): one stand-in driver and MIDI device.
    public class EnvironmentTests
    {
        /// <summary>
        /// Counts OnValueChanged callbacks so a test can check that a value notified its listeners
        /// exactly once.
        /// </summary>
        class Listener : IValueListener
        {
            public int Calls;
            public void OnValueChanged(IValue value) => Calls++;
        }

        // Defaults plus the driver channel mapping a user makes for the main speakers
        static Environment CreateEnvironment()
        {
            // Single below throws unless the defaults hold exactly one port named "Main Speakers".
            var env = new Environment();
            env.CreateDefaults();
            var speakers = env.AudioOutputPorts.Single(x => x.Name == "Main Speakers");
            for (int i = 0; i < speakers.Channels.Count; i++)
                speakers.Channels[i].GetDriverAssignments(env.DriverKey).Add(new EnvironmentAudioPortChannelAssignment { AssignedChannel = "#" + i });
            return env;
        }

        [Fact]
        public void StartsAndStopsWithTheDefaultPorts()
        {
            using (var env = CreateEnvironment())
            {
                // Both lists are compared as ordered sequences, so the order in which
                // CreateDefaults adds ports matters here.
                Assert.Equal(new[] { "Main Speakers", "Metronome" }, env.AudioOutputPorts.Select(x => x.Name));
                Assert.Equal(new[] { "Main Keyboard", "Onscreen Keyboard" }, env.MidiInputPorts.Select(x => x.Name));

                env.Start();
                Assert.True(env.IsStarted);
                var driver = env.Engine.AudioDriver;
                // These channels are enabled only because CreateEnvironment mapped speaker
                // channels 0 and 1 to them.
                Assert.True(driver.OutputChannels[0].Enabled && driver.OutputChannels[1].Enabled);
                // Channel 1 is the second enabled output, so its EnabledIndex is expected to be 1.
                Assert.Equal(1, driver.OutputChannels[1].EnabledIndex);
                // The main port's mixer is expected to get one channel for each of its two mapped
                // channels.
                Assert.Equal(2, env.AudioOutputPorts[0].AudioMixer.Channels.Count);
                Assert.NotNull(env.FindMidiInDevice("Onscreen Keyboard"));
                // The regex passes only if $(CoreObjectCount) resolves to digits, with the
                // surrounding literal text kept.
                Assert.Matches("^[0-9]+ objects$", env.VariableResolver.Resolve("$(CoreObjectCount) objects"));

                env.Stop();
                Assert.False(env.IsStarted);
                Assert.Null(env.Engine.AudioDriver);
                Assert.Empty(env.ActiveMidiDevices);
            }
        }

        [Fact]
        public void InputPortSkipsAnOutOfRangeDriverChannel()
        {
            using (var env = CreateEnvironment())
            {
                var mic = env.AudioInputPorts.Single();
                // "#9" is out of range for the driver's inputs. The test expects Start to skip it,
                // enable input 1, and still build a two-channel mixer.
                mic.Channels[0].GetDriverAssignments(env.DriverKey).Add(new EnvironmentAudioPortChannelAssignment { AssignedChannel = "#9" });
                mic.Channels[1].GetDriverAssignments(env.DriverKey).Add(new EnvironmentAudioPortChannelAssignment { AssignedChannel = "#1" });

                env.Start();
                Assert.True(env.Engine.AudioDriver.InputChannels[1].Enabled);
                Assert.Equal(2, ((AudioMixer)mic.AudioSource).Channels.Count);
                env.Stop();
            }
        }

        [Fact]
        public void TimerUpdateCallsBackMonitoredPerformanceVariables()
        {
            // Uses a bare Environment without defaults or Start, because only the variable
            // resolver is exercised.
            using (var env = new Environment())
            {
                // Tokenized once so the same tokens can be resolved before and after the update
                // and also monitored.
                var tokens = env.VariableResolver.TokenizeString("$(CoreObjectCount)");
                var before = env.VariableResolver.ResolveTokenizedString(tokens);
                int calls = 0;
                env.VariableResolver.StartMonitoring(tokens, () => calls++);

                // The injector exists while the update runs, so the count read then differs from
                // the count read before. The update is expected to fire the monitor callback
                // exactly once.
                using (new MidiInjector())
                    env.UpdateTimeBasedVariables();

                Assert.Equal(1, calls);
                Assert.NotEqual(before, env.VariableResolver.ResolveTokenizedString(tokens));
            }
        }

        [Fact]
        public void SettingsRoundTripThroughJson()
        {
            string json;
            using (var env = CreateEnvironment())
            {
                env.MasterOutputGain = 0.5f;
                env.MidiClockSensitivity = MidiClockSensitivity.Stable;
                env.SetDriverSettings(env.AudioDriverSpec, new AudioDriverSettings { SampleRate = 44100, BufferSize = 128 });
                // The JSON is captured before the first environment is disposed and then parsed
                // into a new one.
                json = Json.Format(env);
            }

            using (var env = new Environment())
            {
                // The target has no defaults, so every port and setting checked below must come
                // from the JSON.
                Json.ParseInto(json, env);
                Assert.Equal(0.5f, env.MasterOutputGain);
                Assert.Equal(MidiClockSensitivity.Stable, env.MidiClockSensitivity);
                Assert.Equal(128, env.GetDriverSettings(env.AudioDriverSpec).BufferSize);
                // The second MIDI output port must come back as the derived
                // EnvironmentMidiOutputPort type, not as a plain base port.
                Assert.IsType<EnvironmentMidiOutputPort>(env.MidiOutputPorts[1]);
                Assert.Equal(new[] { "Main Keyboard", "Onscreen Keyboard" }, env.MidiInputPorts.Select(x => x.Name));
                // The "#1" assignment that CreateEnvironment gave the right speaker channel must
                // survive the round trip.
                var right = env.AudioOutputPorts[0].Channels[1].GetDriverAssignments(env.DriverKey).Single();
                Assert.Equal("#1", right.AssignedChannel);
            }
        }

        [Fact]
        public void OnscreenKeyboardDecodesMidiIntoItsValues()
        {
            using (var env = CreateEnvironment())
            {
                env.Start();
                var osk = env.OnscreenKeyboardDevice;
                var listener = new Listener();
                osk.cc(10, 2).AddListener(listener);
                var tokens = env.VariableResolver.TokenizeString("$(.osk.program(1))");
                int calls = 0;
                env.VariableResolver.StartMonitoring(tokens, () => calls++);

                // Sent to the keyboard's output device, and played on its input
                env.MidiInjector.Inject(env.FindMidiOutDevice("Onscreen Keyboard"), true, MidiEvent.MakeController(1, 10, 64));
                // Program change 5 is expected to resolve as "5" through $(.osk.program(1)) and to
                // fire that monitor once.
                osk.Injector.Inject(MidiEvent.MakeProgramChange(0, 5));

                Assert.Equal(64, osk.cc(10, 2).Value);
                Assert.Equal(1, listener.Calls);
                Assert.Equal("5", env.VariableResolver.ResolveTokenizedString(tokens));
                Assert.Equal(1, calls);
                env.Stop();
            }
        }

        [Fact]
        public void PluginScanWritesTheDatabaseAndQuickRescanUsesTheCache()
        {
            // A unique temporary folder keeps repeated runs apart, and the finally block deletes
            // it with everything inside.
            var dir = Path.Combine(Path.GetTempPath(), "obvolio-scan-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllBytes(Path.Combine(dir, "Delay.dll"), new byte[] { 0x4d, 0x5a, 0, 0 });
                var db = Path.Combine(dir, "plugins.json");

                // The first scan is expected to find the module and write its entry to db, which
                // Load then reads back.
                var scanned = PluginScanner.Scan(db, dir, false, null);
                Assert.Equal("Delay", scanned.Single().Name);
                Assert.Equal("Delay", PluginScanner.Load(db).Single().Name);

                int progressCalls = 0;
                // With the third argument true and nothing changed, the rescan is expected to
                // reuse the cached entry. It keeps the same Id and never calls the progress
                // callback.
                var rescanned = PluginScanner.Scan(db, dir, true, p => { progressCalls++; return true; });
                Assert.Equal(scanned.Single().Id, rescanned.Single().Id);
                Assert.Equal(0, progressCalls);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
