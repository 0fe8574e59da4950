// Tests of application-model classes in Obvolio: undo, countdown timer, tap tempo, relative
// paths, transport ranges, plugin data blobs and the verification report (on TestApp).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Obvolio;
using Obvolio.Racks;
using Obvolio.SetLists;
using Obvolio.Utils;
using Xunit;

namespace Obvolio.Tests
{
    /// <summary>
    /// Runs UndoManager over a plain List&lt;string&gt; as its context, with Append as the only
    /// kind of unit.
    /// </summary>
    public class UndoManagerTests
    {
        /// <summary>
        /// Do adds the item and refuses one already in the list; Undo takes it out again.
        /// </summary>
        class Append : UndoUnit<List<string>>
        {
            string _item;
            public Append(string item) { _item = item; Description = "Append " + item; }

            public override void Do(List<string> context)
            {
                // Throwing RedundantUndoOperation is how a unit reports that it would change
                // nothing. The second Append("a") below relies on this: the list and the undo
                // stack must both stay as they were.
                if (context.Contains(_item))
                    throw new RedundantUndoOperation();
                context.Add(_item);
            }

            /// <summary>
            /// Remove takes out the first match. Do never adds a duplicate, so that match is the
            /// item this unit added.
            /// </summary>
            public override void Undo(List<string> context) => context.Remove(_item);
        }

        [Fact]
        public void DoUndoRedoWithGroupAndRedundantOperation()
        {
            var list = new List<string>();
            var undo = new UndoManager<List<string>>();
            // modified counts Modified events. depth rises on StartOperation and falls on
            // EndOperation, so ending at zero shows that each start had a matching end.
            int modified = 0, depth = 0;
            undo.Modified += () => modified++;
            undo.StartOperation += () => depth++;
            undo.EndOperation += () => depth--;

            undo.Do(list, new Append("a"));
            undo.StartGroup("Append b and c");
            undo.Do(list, new Append("b"));
            undo.Do(list, new Append("c"));
            undo.EndGroup();
            undo.Do(list, new Append("a"));     // changes nothing: not recorded
            Assert.Equal(new[] { "a", "b", "c" }, list);
            // Two changes are expected: the single Append("a") and the group as a whole. The
            // grouped Do calls are not counted one by one, and the redundant Append counts as
            // nothing.
            Assert.Equal(2, modified);
            Assert.Equal("Append b and c", undo.UndoDescription);

            Assert.True(undo.Undo());           // the whole group
            Assert.Equal(new[] { "a" }, list);
            Assert.True(undo.Redo());
            Assert.Equal(new[] { "a", "b", "c" }, list);
            // The first Undo takes back the redone group and the second takes back the lone "a".
            // CanUndo being false then shows that the redundant Append left no entry behind.
            Assert.True(undo.Undo());
            Assert.True(undo.Undo());
            Assert.Empty(list);
            Assert.False(undo.CanUndo);
            Assert.Equal(0, depth);
        }
    }

    public class CountdownTimerTests
    {
        [Fact]
        public void CountsDownToExpiry()
        {
            // A one-second period keeps the run short. The test waits at most five seconds for
            // expiry.
            var timer = new CountdownTimer(null) { Period = 1 };
            var states = new List<CountdownTimerState>();
            var expired = new ManualResetEventSlim();
            int lastRemaining = -1;
            // states is filled under a lock, and expiry is signalled through an event the test
            // waits on, so the handler may run on any thread.
            timer.StateChanged += () =>
            {
                lock (states) states.Add(timer.State);
                if (timer.State == CountdownTimerState.Expired)
                    expired.Set();
            };
            // -1 marks "never called". The final value of 0 shows that TimesChanged fired once the
            // count reached zero.
            timer.TimesChanged += () => lastRemaining = timer.PeriodRemaining;

            timer.Start();
            Assert.Equal(1, timer.PeriodRemaining);
            Assert.True(expired.Wait(5000));
            // Exactly two states are expected, Running then Expired, with nothing between them.
            Assert.Equal(new[] { CountdownTimerState.Running, CountdownTimerState.Expired }, states);
            Assert.Equal(0, timer.PeriodRemaining);
            Assert.Equal(0, lastRemaining);

            timer.Stop();
            // Stop returns the state to Stopped and refills PeriodRemaining to the whole Period.
            Assert.Equal(CountdownTimerState.Stopped, timer.State);
            Assert.Equal(1, timer.PeriodRemaining);
        }

        [Fact]
        public void PauseHoldsTheRemainingTime()
        {
            var timer = new CountdownTimer(null) { Period = 60 };
            timer.Pause();                      // not running: nothing to pause
            Assert.Equal(CountdownTimerState.Stopped, timer.State);
            timer.Start();
            timer.Pause();
            Assert.Equal(CountdownTimerState.Paused, timer.State);
            // The sleep is longer than one second, yet the remaining time stays at 60: paused time
            // is not counted down.
            Thread.Sleep(1100);
            Assert.Equal(60, timer.PeriodRemaining);
            // Start from Paused resumes, so the state goes back to Running.
            timer.Start();
            Assert.Equal(CountdownTimerState.Running, timer.State);
            timer.Stop();
        }
    }

    public class TempoDetectorTests
    {
        [Fact]
        public void TapsGiveTheTempoAndAPauseStartsOver()
        {
            var td = new TempoDetector();
            // A single tap gives no tempo yet.
            td.Update(10.0);
            Assert.False(td.HasTempo);
            td.Update(10.5);
            td.Update(11.0);
            td.Update(11.5);
            Assert.True(td.HasTempo);
            // Four taps 0.5 apart make three intervals of 0.5, and 60 / 0.5 = 120.
            Assert.Equal(120.0, td.Tempo, 6);

            td.Update(20.0);                    // long pause: a new series
            Assert.False(td.HasTempo);
            // This is the second tap of the new series, 1.0 after 20.0, so 60 / 1.0 = 60.
            td.Update(21.0);
            Assert.Equal(60.0, td.Tempo, 6);
        }
    }

    public class RelativePathTests
    {
        [Fact]
        public void BetweenSongRackAndMediaFolders()
        {
            // Nothing is written under root; the calls work on the paths alone.
            var root = Path.Combine(Path.GetTempPath(), "obvolio-relpath");
            var song = Path.Combine(root, "Songs", "Song.obvolioSong");
            var rack = Path.Combine(root, "Racks", "Piano.obvolioRack");
            var media = Path.Combine(root, "Songs", "Media", "Click.wav");
            char sep = Path.DirectorySeparatorChar;

            // The rack sits in a sibling folder of the song's folder, so the path steps up once
            // and then down into Racks. Media below the song's folder gets a "." prefix instead.
            Assert.Equal($"..{sep}Racks{sep}Piano.obvolioRack", RelativePath.FindToFile(song, rack));
            Assert.Equal($".{sep}Media{sep}Click.wav", RelativePath.FindToFile(song, media));
            Assert.Equal(rack, RelativePath.ResolveFromFile(song, RelativePath.FindToFile(song, rack)));
            // The backslash form is converted to the platform separator, so the same relative text
            // resolves on any OS.
            Assert.Equal(media, RelativePath.ResolveFromFile(song, @".\Media\Click.wav".Replace('\\', sep)));
            // FindToFolder takes a folder rather than a file as its base.
            Assert.Equal($".{sep}Click.wav", RelativePath.FindToFolder(Path.Combine(root, "Songs", "Media"), media));
            Assert.Null(RelativePath.FindToFile(song, null));
        }
    }

    public class TransportRangeTests
    {
        [Fact]
        public void ParseAndFormat()
        {
            // The end "9.3.50" is stored as barNumber 8 and beat 2.5: bar and beat become
            // zero-based (9→8, 3→2) and .50 adds half a beat.
            Assert.True(TransportRange.TryParse("5.1.00-9.3.50", out var musical));
            Assert.False(musical.StartPosition.IsRealTime);
            Assert.Equal(8, musical.EndPosition.MusicalValue.barNumber);
            Assert.Equal(2.5, musical.EndPosition.MusicalValue.beat, 6);
            // ToString restores the one-based text.
            Assert.Equal("5.1.00-9.3.50", musical.ToString());

            Assert.True(TransportRange.TryParse("-0:01.500 - 1:02:03.250", out var real));
            // -0:01.500 is -1.5 seconds, and 1:02:03.250 is 3600 + 120 + 3.25 = 3723.25. The
            // spaces around the dash are accepted on input and dropped by ToString.
            Assert.Equal(-1.5, real.StartPosition.RealTimeValue, 6);
            Assert.Equal(3723.25, real.EndPosition.RealTimeValue, 6);
            Assert.Equal("-0:01.500-1:02:03.250", real.ToString());
            // FormatShort leaves out the fraction of a second.
            Assert.Equal("1:02:03", RealTime.FormatShort(3723.25));

            // A single position with no range is rejected.
            Assert.False(TransportRange.TryParse("5.1.00", out _));
        }
    }

    public class BlobManagerTests
    {
        [Fact]
        public void RetainAndRelease()
        {
            var blobs = new BlobManager();
            var a = blobs.Add(new byte[] { 1, 2, 3 });
            var a2 = blobs.Add(new byte[] { 1, 2, 3 });   // same bank: shared
            var b = blobs.Add(new byte[] { 4 });
            // Equal contents give the same key, so Data holds two entries for three Adds.
            Assert.Equal(a, a2);
            Assert.Equal(2, blobs.Data.Count);

            // a was added twice, so one Release leaves it still held and Cleanup keeps it. b's
            // only hold is released, so Cleanup drops it and Get returns null.
            blobs.Release(a);
            blobs.Release(b);
            blobs.Cleanup();
            Assert.Equal(new byte[] { 1, 2, 3 }, blobs.Get(a));
            Assert.Null(blobs.Get(b));

            // Loading: counts start at zero and the states retain what they use
            var loaded = new BlobManager() { Data = new Dictionary<string, byte[]>(blobs.Data) { ["orphan"] = new byte[] { 9 } } };
            // Only a is retained. Cleanup removes "orphan", which nothing retained.
            loaded.Retain(a);
            loaded.Cleanup();
            Assert.Equal(new[] { a }, loaded.Data.Keys.ToArray());
        }
    }

    public class ObjectsWithBasicColorTests
    {
        [Fact]
        public void SettingTheColourRecoloursEachTargetAndReportsIt()
        {
            var markers = new[] { new MediaMarker(), new MediaMarker() };
            // The wrapper applies one colour to every marker it was given.
            var selection = new ObjectsWithBasicColor(markers);
            var applied = new List<IObjectWithBasicColor>();
            selection.OnApply = x => applied.Add(x);

            selection.Color = BasicColor.Red;

            Assert.Equal(BasicColor.Red, selection.Color);
            // OnApply is expected once per target, in the order the targets were given.
            Assert.Equal(markers, applied);
        }
    }

    public class VerificationReportTests
    {
        /// <summary>
        /// xUnit creates the class for each test, so the shared app is set as Instance before every
        /// one.
        /// </summary>
        public VerificationReportTests()
        {
            ObvolioApp.Instance = TestApp.App;
        }

        [Fact]
        public void ReportsTheMissingSongsOfASetList()
        {
            var folder = Path.Combine(Path.GetTempPath(), "obvolio-verify");
            var verify = new VerificationContext();
            // Verify runs on the application's run loop through TestApp.Run.
            TestApp.Run(() =>
            {
                var setList = new SetList() { FileName = Path.Combine(folder, "Gig.obvolioSetList") };
                // The break has no file, so only the song entry can be reported as missing.
                setList.Entries.Add(new SetListBreak());
                setList.Entries.Add(new SetListSong() { SongFile = Path.Combine(folder, "Missing Song.obvolioSong") });
                verify.Verify(setList);
            });

            Assert.True(verify.AnyErrors);
            var html = verify.Report.ToHtml();
            Assert.Contains("Set List Gig", html);
            Assert.Contains("<div class=\"section songsAndRacks error\">\n<div class=\"title\">Missing Files</div>", html);
            // The file name appears quoted in the report, and its closing apostrophe is
            // HTML-encoded as &#39;.
            Assert.Contains("Missing Song.obvolioSong&#39; - not found", html);
        }
    }
}
