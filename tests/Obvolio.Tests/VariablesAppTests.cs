/*
 * Runs the shared test application through a two-song set list and checks one tokenized pattern at
 * three points: after the first song loads, after its state changes, and after the next song
 * loads. Each step runs in its own TestApp.Run call, and the results are saved to locals so the
 * assertions run after the last call. Callback counts show that a state change and a song change
 * notify the monitored pattern, and that one gain change calls the gain pattern back exactly once.
 * The finally block stops monitoring, restores the gain and closes the set list and song, leaving
 * the shared app as it was found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obvolio.Racks;
using Obvolio.SetLists;
using Xunit;

namespace Obvolio.Tests
{
    // The variables the application, its recorder and its environment register, resolved and
    // monitored with the application running
    public class VariablesAppTests
    {
        /// <summary>
        /// A new random folder per run keeps song and set list files from colliding with other
        /// runs; being static, it is shared by every test in the class.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvolio-varapp-" + Guid.NewGuid().ToString("N"));

        public VariablesAppTests()
        {
            // Each test instance points the app singleton at the shared test app before its facts
            // run.
            ObvolioApp.Instance = TestApp.App;
        }

        static string Resolve(string text) => TestApp.App.Environment.VariableResolver.Resolve(text);

        [Fact]
        public void SetListSongStateAndEngineVariablesResolveAndNotifyChanges()
        {
            var app = TestApp.App;
            var resolver = app.Environment.VariableResolver;
            object tokens = null;
            int calls = 0;
            string before = null, afterState = null, afterSong = null, engine = null;
            int callsAfterState = 0, callsAfterGain = 0;
            // Saved so the finally block can restore it, because the application is shared between
            // tests.
            float gain = app.Environment.MasterOutputGain;
            TestApp.Run(() =>
            {
                var song = new Song();
                // Two states give Verse a next state, so $(NextState) reads Chorus at first and is
                // empty once Chorus is current.
                song.InsertState("Verse", 0, null, false, false);
                song.InsertState("Chorus", 1, null, false, false);
                Directory.CreateDirectory(Folder);
                var alpha = Path.Combine(Folder, "Alpha.obvolioSong");
                song.Save(alpha, true);
                var setList = new SetList();
                setList.Entries.Add(new SetListSong { SongFile = alpha });
                setList.Entries.Add(new SetListSong { SongFile = TestApp.WriteSongFile(Folder, "Beta") });
                setList.Save(Path.Combine(Folder, "Gig.obvolioSetList"), true);
                app.OpenSetList(Path.Combine(Folder, "Gig.obvolioSetList"));
                // Loads Alpha, so the first resolution reads song 1 of 2, state Verse, part 1/2.
                app.SetList.LoadFirstSong(SwitchSongReason.SetList, DelayLoadMode.Instant);
            });
            object gainTokens = null;
            int gainCalls = 0;
            try
            {
                TestApp.Run(() =>
                {
                    // Tokenized once and reused, so all three resolutions compare the same
                    // pattern.
                    tokens = resolver.TokenizeString("$(SetListTitle): $(Song) $(SongNumber)/$(SongCount) next $(NextSong), $(SongTitle) $(State) next $(NextState) $(SongPart)/$(SongPartCount)");
                    resolver.StartMonitoring(tokens, () => calls++);
                    gainTokens = resolver.TokenizeString("$(MasterOutputGain)");
                    resolver.StartMonitoring(gainTokens, () => gainCalls++);
                    before = resolver.ResolveTokenizedString(tokens);
                    app.Song.NextState(1, DelayLoadMode.Instant, false);
                });
                TestApp.Run(() =>
                {
                    afterState = resolver.ResolveTokenizedString(tokens);
                    callsAfterState = calls;
                    // The call count saved just after this gain change is compared with the final
                    // count, to show the song switch below notifies the pattern again.
                    app.Environment.MasterOutputGain = 0.5f;
                    callsAfterGain = calls;
                    // Engine variables are resolved once without monitoring; the expected string
                    // fixes their formats, such as a thousands separator in the sample rate and
                    // the gain shown in dB.
                    engine = Resolve("$(AudioDriver) $(SampleRate) $(BufferSize) $(DoubleBuffered) $(TransportState) $(Tempo) $(TimeSignature) $(TransportPosition) $(MasterOutputGain) $(IsRecording) $(RunningRackCount)");
                    // Moves to Beta, the last entry, which is written by WriteSongFile with no
                    // states set here.
                    app.SetList.LoadNextSong(SwitchSongReason.SetList, 1, DelayLoadMode.Instant, false);
                });
                TestApp.Run(() => afterSong = resolver.ResolveTokenizedString(tokens));
            }
            finally
            {
                TestApp.Run(() =>
                {
                    // Both monitors are stopped and the gain is restored in the same call that
                    // closes the set list and song.
                    resolver.StopMonitoring(tokens);
                    resolver.StopMonitoring(gainTokens);
                    app.Environment.MasterOutputGain = gain;
                    app.CloseSetList();
                    app.CloseSong();
                });
            }
            Assert.Equal("Gig: Alpha 1/2 next Beta, Alpha Verse next Chorus 1/2", before);
            // Chorus is the last state, so NextState is empty, leaving two spaces, and the part
            // reads 2/2.
            Assert.Equal("Gig: Alpha 1/2 next Beta, Alpha Chorus next  2/2", afterState);
            // Beta is the last song and has no state, so next song, state and next state are empty
            // and the part reads -/0.
            Assert.Equal("Gig: Beta 2/2 next , Beta  next  -/0", afterSong);
            Assert.Equal("WASAPI Out - Stand-in Audio 48,000 256 (Single Buffered) Stopped 120 4/4 1.1.00 -6.0 dB False 2", engine);
            Assert.True(callsAfterState > 0);
            // Exactly one callback for the one gain change.
            Assert.Equal(1, gainCalls);
            Assert.True(calls > callsAfterGain);
        }
    }
}
