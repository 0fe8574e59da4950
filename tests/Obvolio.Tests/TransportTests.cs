/*
 * Tests of the song's master transport and metronome against the one shared running application.
 * Each test writes a small song file into a per-run temporary folder, opens it on the GuiKit loop
 * through TestApp.Run, and closes it in a finally block so the next test starts with no song open.
 * Conditions that take time to become true are awaited off the loop with BindingTests.WaitFor, so
 * the loop stays free to do the work being waited for.
 */
using System;
using System.IO;
using Obvolio.Core;
using Xunit;

namespace Obvolio.Tests
{
    // The song's master transport and metronome in the running application
    public class TransportTests
    {
        /// <summary>
        /// A fresh folder for each test run keeps song files from one run apart from those of
        /// another.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvolio-transport-" + Guid.NewGuid().ToString("N"));

        public TransportTests()
        {
            // Application code reads the static instance, so each test class points it at the
            // shared app before any test runs.
            ObvolioApp.Instance = TestApp.App;
        }

        [Fact]
        public void MasterTransportPlaysAtTheMetronomeTempoAndStopRewinds()
        {
            var app = TestApp.App;
            var file = TestApp.WriteSongFile(Folder, "Song");
            const string vars = "$(TransportState) $(TransportPosition) $(Tempo) $(TimeSignature)";
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                // A newly opened song resolves to the defaults: stopped at bar 1, beat 1, 120 BPM,
                // 4/4.
                Assert.Equal("Stopped 1.1.00 120 4/4", app.Environment.VariableResolver.Resolve(vars));
                app.Song.Metronome.Tempo = 400;                     // clamped to 300
                app.Song.Metronome.TimeSignature = new TimeSignature(3, 4);
                app.Environment.MasterTransport.Play();
            });
            try
            {
                // Three beats at 300 BPM make the 3/4 bar 0.6 s long: the second bar begins after 0.6 s
                var started = DateTime.UtcNow;
                // Waiting for bar 2 rather than a fixed sleep keeps the test independent of timer
                // jitter.
                Assert.True(BindingTests.WaitFor(() => app.Environment.VariableResolver.Resolve(vars).StartsWith("Playing 2.1.")));
                // Checking for more than 0.5 s, not 0.6 s, leaves slack for timing while still
                // showing the 300 BPM tempo and 3/4 bar were applied.
                Assert.True(DateTime.UtcNow - started > TimeSpan.FromSeconds(0.5));
                TestApp.Run(() =>
                {
                    var transport = app.Environment.MasterTransport;
                    Assert.Equal(300, transport.TimeInfo.tempo);
                    transport.StopPlay();
                    Assert.Equal(TransportState.Stopped, transport.State);
                    // Stopping, unlike pausing, also resets the position to zero.
                    Assert.Equal(0, transport.Position);
                });
            }
            finally
            {
                // Closing on the loop even after a failed assertion stops the transport from
                // running into later tests.
                TestApp.Run(() => app.CloseSong());
            }
        }

        [Fact]
        public void SettingTheTempoMarksTheSongModified()
        {
            var app = TestApp.App;
            var file = TestApp.WriteSongFile(Folder, "Tempo");
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                try
                {
                    // A song that has just been opened must start unmodified, or the next
                    // assertion would prove nothing.
                    Assert.False(app.Song.Modified);
                    app.Song.Metronome.Tempo = 100;
                    Assert.True(app.Song.Modified);
                }
                finally
                {
                    app.CloseSong();
                }
            });
        }

        [Fact]
        public void TappedButtonSetsTheMetronomeTempo()
        {
            var app = TestApp.App;
            var file = BindingTests.WriteSong(Folder, "Taps",
                "{\"sourceObject\":\"InputPortProvider.InputPort.midiSource.Main Keyboard\",\"sourceBindingPointName\":\"omni\"," +
                "\"sourceMidiEventKind\":\"ControlButton\",\"sourceController\":64,\"targetObject\":\"global.metronome\",\"targetBindingPointName\":\"tapTempoDirect\"}");
            TestApp.Run(() =>
            {
                app.OpenSong(file, null);
                // Four presses 400 apart; the expected tempo of 150 equals 60000 / 400.
                for (uint tap = 0; tap < 4; tap++)
                {
                    BindingTests.PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 64, 127, 1000 + 400 * tap));
                    // The release 100 after each press completes the button tap.
                    BindingTests.PlayOnMainKeyboard(app, MidiEvent.MakeController(0, 64, 0, 1100 + 400 * tap));
                }
            });
            try
            {
                Assert.True(BindingTests.WaitFor(() => Math.Abs(app.Song.Metronome.Tempo - 150) < 1e-6));
            }
            finally
            {
                TestApp.Run(() => app.CloseSong());
            }
        }

        // With the stand-in MIDI input as a clock device and the song synced to MIDI clock, clock
        // start and stop from the device play and pause the master transport
        [Fact]
        public void MidiClockFromAnInputDeviceDrivesTheMasterTransport()
        {
            var app = TestApp.App;
            var env = app.Environment;
            var file = TestApp.WriteSongFile(Folder, "Clock");
            MidiInjector device = null;
            TestApp.Run(() =>
            {
                env.MidiInputClockDevices.Add("Stand-in MIDI In");
                // The engine is restarted after the clock device list changes; the finally block
                // undoes both so later tests see the engine as it was.
                app.StopEngine();
                app.StartEngine();
                app.OpenSong(file, null);
                app.Song.TransportManager.MasterObjectId = "midiClock";
                device = env.FindMidiInDevice("Stand-in MIDI In").Injector;
                // 0xFA is the MIDI clock Start message.
                device.Inject(new MidiEvent(0, 0xFA, 0));
            });
            try
            {
                Assert.True(BindingTests.WaitFor(() => env.MasterTransport.State == TransportState.Playing));
                // 0xFC is the MIDI clock Stop message, which the test expects to pause the
                // transport rather than stop it.
                TestApp.Run(() => device.Inject(new MidiEvent(0, 0xFC, 0)));
                Assert.True(BindingTests.WaitFor(() => env.MasterTransport.State == TransportState.Paused));
            }
            finally
            {
                TestApp.Run(() =>
                {
                    app.CloseSong();
                    env.MidiInputClockDevices.Remove("Stand-in MIDI In");
                    app.StopEngine();
                    app.StartEngine();
                });
            }
        }
    }
}
