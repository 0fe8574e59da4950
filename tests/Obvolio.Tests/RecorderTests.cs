/*
 * Most tests write a recording-set file, open it on the shared application inside TestApp.Run,
 * record MIDI played through BindingTests.PlayOnMainKeyboard, then check the take files and the
 * set's state. The set file's JSON chooses the folder, the file-name pattern, the ports recorded
 * and, where given, the starting counter and auto-record. Sleeps happen outside TestApp.Run, and
 * BindingTests.WaitFor polls conditions there. Every test first saves the previous recording set
 * and the recorder's settings, and restores them in a finally block so later tests find the
 * application as it was.
 */
using System;
using System.IO;
using System.Linq;
using Obvolio.Core;
using Obvolio.Recordings;
using Xunit;

namespace Obvolio.Tests
{
    // The recorder of the running application recording into a recording set
    public class RecorderTests
    {
        /// <summary>
        /// Shared by all tests of the class; the GUID makes the path new on every run, so takes
        /// left by an earlier run can't disturb the file-name asserts.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvolio-recorder-" + Guid.NewGuid().ToString("N"));

        public RecorderTests()
        {
            // xUnit builds a new instance for each test, and other test classes point this static
            // at their own application, so it is set back to the shared one before every test.
            ObvolioApp.Instance = TestApp.App;
        }

        [Fact]
        public void RecordingIntoASetSavesNumberedFilesThenRenamesAndDeletes()
        {
            var app = TestApp.App;
            Directory.CreateDirectory(Folder);
            var takes = Path.Combine(Folder, "Takes");
            var setFile = Path.Combine(Folder, "Gig.obvolioRecSet");
            // With counter 7 and the pattern Take $(###), the first take is named Take 007, the
            // counter padded to three digits; the two record ports, one MIDI and one audio, yield
            // a .mid and a .wav file.
            File.WriteAllText(setFile, "{\"recordingFolder\":" + Newtonsoft.Json.JsonConvert.ToString(takes) +
                ",\"recordingFilename\":\"Take $(###)\",\"counter\":7,\"recordPorts\":[\"in:midi:Main Keyboard\",\"in:audio:Main Microphone\"]}");
            // Captured inside TestApp.Run so the finally block can put them back.
            float minimumLength = 0;
            RecordingSet previous = null;
            TestApp.Run(() =>
            {
                previous = app.RecordingSet;
                minimumLength = app.Recorder.MinimumRecordingLength;
                // Zeroed, as the take here lasts only about 100 ms.
                app.Recorder.MinimumRecordingLength = 0;
                // The set must open before recording starts, since the take goes into its folder
                // under its pattern.
                Assert.True(app.OpenRecordingSet(setFile, false));
                app.Recorder.StartRecording();
                Assert.True(app.Recorder.IsRecording);
                // The note gives the MIDI take an event to hold.
                BindingTests.PlayOnMainKeyboard(app, MidiEvent.MakeNoteOn(0, 60, 100));
            });
            try
            {
                // Slept outside TestApp.Run, so the recording runs for about 100 ms before it is
                // stopped.
                System.Threading.Thread.Sleep(100);
                TestApp.Run(() =>
                {
                    app.Recorder.StopRecording();
                    Assert.False(app.Recorder.IsRecording);
                    // One file per record port, both named from the counter value 7 that the set
                    // held when recording began.
                    Assert.Equal(new[] { "Take 007.mid", "Take 007.wav" }, Directory.GetFiles(takes).Select(Path.GetFileName).OrderBy(x => x));
                    var set = app.RecordingSet;
                    // Each take advances the counter: 7 becomes 8.
                    Assert.Equal(8, set.Counter);
                    // Stopping also rewrote the set file on disk, which now lists the take by
                    // name.
                    Assert.Contains("Take 007", File.ReadAllText(setFile));

                    var recording = set.Recordings.Single();
                    // Renaming moves every file of the take, the .mid and the .wav alike.
                    set.RenameRecording(recording, "Encore");
                    Assert.Equal(new[] { "Encore.mid", "Encore.wav" }, Directory.GetFiles(takes).Select(Path.GetFileName).OrderBy(x => x));
                    // Deleting removes the files from disk and the entry from the set.
                    set.DeleteRecording(recording);
                    Assert.Empty(Directory.GetFiles(takes));
                    Assert.Empty(set.Recordings);
                });
            }
            finally
            {
                TestApp.Run(() =>
                {
                    // Restored inside TestApp.Run, as they were captured, whether or not the
                    // asserts above passed.
                    app.RecordingSet = previous;
                    app.Recorder.MinimumRecordingLength = minimumLength;
                });
            }
        }

        // Stopping the engine mid-recording ends the recording and saves the take
        [Fact]
        public void StoppingTheEngineWhileRecordingSavesTheTake()
        {
            var app = TestApp.App;
            var folder = Path.Combine(Folder, "EngineStop");
            Directory.CreateDirectory(folder);
            var setFile = Path.Combine(folder, "Stop.obvolioRecSet");
            // No counter is given; the take is named from the two-digit pattern Stop $(##).
            File.WriteAllText(setFile, "{\"recordingFolder\":" + Newtonsoft.Json.JsonConvert.ToString(folder) +
                ",\"recordingFilename\":\"Stop $(##)\",\"recordPorts\":[\"in:midi:Main Keyboard\"]}");
            float minimumLength = 0;
            RecordingSet previous = null;
            TestApp.Run(() =>
            {
                previous = app.RecordingSet;
                minimumLength = app.Recorder.MinimumRecordingLength;
                app.Recorder.MinimumRecordingLength = 0;
                Assert.True(app.OpenRecordingSet(setFile, false));
                app.Recorder.StartRecording();
                BindingTests.PlayOnMainKeyboard(app, MidiEvent.MakeNoteOn(0, 60, 100));
            });
            try
            {
                // The engine is stopped while the recorder runs; no StopRecording call is made.
                TestApp.Run(() => app.StopEngine());
                // Polled outside TestApp.Run until the controller has stopped recording and the
                // set holds exactly one saved take.
                Assert.True(BindingTests.WaitFor(() => !app.Recorder.Controller.IsRecording && app.RecordingSet.Recordings.Count == 1));
            }
            finally
            {
                TestApp.Run(() =>
                {
                    // The engine is started again first, so later tests that play MIDI find it
                    // running.
                    app.StartEngine();
                    app.RecordingSet = previous;
                    app.Recorder.MinimumRecordingLength = minimumLength;
                });
            }
        }

        // MIDI on an auto-record port of an armed set starts a recording, which ends and is saved
        // after the timeout with no more
        [Fact]
        public void AutoRecordStartsOnMidiAndStopsAfterTheTimeout()
        {
            var app = TestApp.App;
            var folder = Path.Combine(Folder, "Auto");
            Directory.CreateDirectory(folder);
            var setFile = Path.Combine(folder, "Auto.obvolioRecSet");
            // enableAutoRecord, with the keyboard listed in autoRecordPorts, arms the set so MIDI
            // on that port can start a take without a StartRecording call.
            File.WriteAllText(setFile, "{\"recordingFolder\":" + Newtonsoft.Json.JsonConvert.ToString(folder) + ",\"recordingFilename\":\"Auto $(##)\",\"enableAutoRecord\":true," +
                "\"autoRecordPorts\":[\"in:midi:Main Keyboard\"],\"recordPorts\":[\"in:midi:Main Keyboard\"]}");
            float minimumLength = 0, timeout = 0;
            RecordingSet previous = null;
            TestApp.Run(() =>
            {
                previous = app.RecordingSet;
                minimumLength = app.Recorder.MinimumRecordingLength;
                timeout = app.Recorder.AutoRecordTimeout;
                app.Recorder.MinimumRecordingLength = 0;
                // A short timeout of 0.2 keeps the wait for the automatic stop brief.
                app.Recorder.AutoRecordTimeout = 0.2f;
                Assert.True(app.OpenRecordingSet(setFile, false));
                // Opening the set carries its enableAutoRecord value over to the recorder.
                Assert.True(app.Recorder.EnableAutoRecord);
                Assert.False(app.Recorder.IsRecording);
                BindingTests.PlayOnMainKeyboard(app, MidiEvent.MakeNoteOn(0, 60, 100));
                // The single note started the recording by itself.
                Assert.True(app.Recorder.IsRecording);
            });
            try
            {
                // Reading the controller's state ends the recording once the timeout has passed
                Assert.True(BindingTests.WaitFor(() => !app.Recorder.Controller.IsRecording && app.RecordingSet.Recordings.Count == 1));
                // TestApp.Run also returns the value its function gives; here the recorder's own
                // flag must agree with its controller's.
                Assert.False(TestApp.Run(() => app.Recorder.IsRecording));
                // With no counter in the set file, the first take is numbered 01 in the two-digit
                // pattern.
                Assert.True(File.Exists(Path.Combine(folder, "Auto 01.mid")));
            }
            finally
            {
                TestApp.Run(() =>
                {
                    app.RecordingSet = previous;
                    app.Recorder.MinimumRecordingLength = minimumLength;
                    app.Recorder.AutoRecordTimeout = timeout;
                });
            }
        }

        // With per-song recording sets, opening a song switches to a copy of the default set bound to
        // the song's .obvolioRecSet, recording into the user's documents folder
        [Fact]
        public void PerSongRecordingSetFollowsTheOpenSong()
        {
            var app = TestApp.App;
            // Writes a song named Ballad into its own subfolder and returns the file's path.
            var song = TestApp.WriteSongFile(Path.Combine(Folder, "PerSong"), "Ballad");
            // The per-song set is expected to record into this folder under the test HOME, not
            // next to the song.
            var recordings = Path.Combine(TestApp.Home, "Documents", "Obvolio", "Recordings");
            float minimumLength = 0;
            RecordingSet previous = null;
            TestApp.Run(() =>
            {
                previous = app.RecordingSet;
                minimumLength = app.Recorder.MinimumRecordingLength;
                app.Recorder.MinimumRecordingLength = 0;
                // The default set is what the per-song set copies, so its ports and name pattern
                // reach the take.
                app.DefaultRecordingSet.RecordPorts = new[] { "in:midi:Main Keyboard" };
                app.DefaultRecordingSet.RecordingFileNameFormat = "Ballad $(###)";
                app.UsePerSongRecordingSets = true;
                // With per-song sets on, opening the song switches the current recording set.
                app.OpenSong(song, null);
            });
            try
            {
                TestApp.Run(() =>
                {
                    // The current set is bound to the song's path with the extension changed to
                    // .obvolioRecSet.
                    Assert.Equal(Path.ChangeExtension(song, "obvolioRecSet"), app.RecordingSet.FileName);
                    app.Recorder.StartRecording();
                    BindingTests.PlayOnMainKeyboard(app, MidiEvent.MakeNoteOn(0, 64, 90));
                    app.Recorder.StopRecording();
                });
                // First take of the copied pattern, numbered 001.
                Assert.True(File.Exists(Path.Combine(recordings, "Ballad 001.mid")));
                // The per-song set file is written next to the song.
                Assert.True(File.Exists(Path.ChangeExtension(song, "obvolioRecSet")));
            }
            finally
            {
                TestApp.Run(() =>
                {
                    // The song is closed before per-song mode is turned off and the default set
                    // cleared, and only then is the previous set restored.
                    app.CloseSong();
                    app.UsePerSongRecordingSets = false;
                    app.DefaultRecordingSet = null;
                    app.RecordingSet = previous;
                    app.Recorder.MinimumRecordingLength = minimumLength;
                });
            }
        }
    }
}
