/*
 * Tests the show notes of the active song on the shared application: edits and their undo through
 * the song's undo manager, expansion of text variables from the song title and the master output
 * gain, text and visibility that differ per state, and export to a tagged text format. Each test
 * collects what it sees as strings inside TestApp.Run and asserts on them after the Run has
 * finished. Settings it changes are put back and the song is closed in finally blocks, so a
 * failing step does not leave them for other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obvolio.Racks;
using Obvolio.ShowNotes;
using Xunit;

namespace Obvolio.Tests
{
    // Show notes of the active song on the running application
    public class ShowNotesTests
    {
        /// <summary>
        /// A folder made for this run; the song's title in note text comes from the file name
        /// written into it.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvolio-notes-" + Guid.NewGuid().ToString("N"));

        public ShowNotesTests()
        {
            ObvolioApp.Instance = TestApp.App;
        }

        [Fact]
        public void NotesAreEditedWithUndoAndTheirVariablesFollowTheApplication()
        {
            var app = TestApp.App;
            // Observations are gathered inside the Run and copied into result, so the asserts run
            // after the loop call has returned.
            var seen = new List<string>();
            List<string> result = null;
            TestApp.Run(() =>
            {
                // The gain is a setting of the whole application, so it is restored in finally.
                var gain = app.Environment.MasterOutputGain;
                try
                {
                    app.OpenSong(TestApp.WriteSongFile(Folder, "Ballad"), null);
                    var notes = app.Song.ShowNotes;
                    var undo = app.Song.UndoManager;
                    // Records the note's index and its new expanded text whenever a note's text
                    // changes. The only entry it adds comes from the gain change below: "0: Ballad
                    // at -6.0 dB".
                    notes.ShowNoteTextChanged += (i, n) => seen.Add(i + ": " + n.ExpandedText);
                    // $(SongTitle) expands to "Ballad", taken from the file name, and
                    // $(MasterOutputGain) to a value in dB, "0.0 dB" at the starting gain.
                    var a = new ShowNote { Text = "$(SongTitle) at $(MasterOutputGain)" };
                    var b = new ShowNote { Text = "Capo 2" };
                    notes.InsertShowNote(-1, a);
                    notes.InsertShowNote(-1, b);
                    // Unique IDs are handed out in insertion order, 1 and 2.
                    seen.Add(a.UniqueID + "," + b.UniqueID + " " + a.ExpandedText);

                    // Worked number: a gain of 0.5 is 20·log10(0.5) ≈ -6.02 dB, shown as "-6.0 dB"
                    // in the note's expanded text.
                    app.Environment.MasterOutputGain = 0.5f;

                    // Both changes happen inside one undoable edit. The hidden note drops out of
                    // the filtered list, so its index is -1 ("Capo 3 0,-1").
                    notes.EditShowNote(b, () => { b.Hidden = true; b.Text = "Capo 3"; });
                    seen.Add(b.Text + " " + notes.FilteredIndexOf(a) + "," + notes.FilteredIndexOf(b));
                    // A single undo reverts both the text and the hidden flag, so b is visible
                    // again at index 1.
                    undo.Undo();
                    seen.Add(b.Text + " " + notes.FilteredIndexOf(b));

                    // After the undo, a's original text is expanded again with the current gain,
                    // giving -6.0 dB and not 0.0.
                    notes.EditShowNote(a, () => a.Text = "Tacet");
                    undo.Undo();
                    seen.Add(a.ExpandedText);

                    // Moving index 0 to 1 gives the order 2,1; the undo restores 1,2 before the
                    // delete.
                    notes.MoveShowNote(0, 1);
                    seen.Add(string.Join(",", notes.Select(x => x.UniqueID)));
                    undo.Undo();
                    notes.DeleteShowNote(a);
                    seen.Add(string.Join(",", notes.Select(x => x.UniqueID)));
                    // Undoing the delete puts a back at index 0 with its variables still expanded.
                    undo.Undo();
                    seen.Add(string.Join(",", notes.Select(x => x.UniqueID)) + " " + notes[0].ExpandedText);
                    result = seen.ToList();
                }
                finally
                {
                    app.Environment.MasterOutputGain = gain;
                    app.CloseSong();
                }
            });

            // The expected list follows, in order, the steps traced above.
            Assert.Equal(new[]
            {
                "1,2 Ballad at 0.0 dB",
                "0: Ballad at -6.0 dB",
                "Capo 3 0,-1",
                "Capo 2 1",
                "Ballad at -6.0 dB",
                "2,1",
                "2",
                "1,2 Ballad at -6.0 dB",
            }, result);
        }

        [Fact]
        public void NotesDifferPerStateAndExportAsTaggedText()
        {
            var app = TestApp.App;
            var seen = new List<string>();
            string export = null;
            TestApp.Run(() =>
            {
                try
                {
                    // The song is built and saved without the application, then opened with Verse
                    // as the starting state.
                    var song = new Song();
                    song.InsertState("Verse", 0, null, false, false);
                    song.InsertState("Chorus", 1, null, false, false);
                    // Only the image's path is used, as an absolute path after loading and as a
                    // relative one in the export.
                    var image = Path.Combine(Folder, "img", "chart.png");
                    Directory.CreateDirectory(Path.GetDirectoryName(image));
                    File.WriteAllText(image, "chart");
                    var file = Path.Combine(Folder, "Stage.obvolioSong");
                    song.Save(file, true);

                    app.OpenSong(file, "Verse");
                    song = app.Song;
                    // The note is added while Verse is current, so its text and format belong to
                    // Verse.
                    var note = new ShowNote { Text = "Verse words", ImageFile = image, ImageScale = 0.5f, Bold = true, FontSize = 20 };
                    song.ShowNotes.InsertShowNote(-1, note);
                    song.ShowNotes.InsertShowNote(-1, new ShowNote { Text = "Watch the drummer", Bold = true, FontSize = 20 });
                    // Loading with AutoSave keeps Verse's settings before Chorus's are applied.
                    song.LoadStateDirect(song.FindState("Chorus"), LoadStateFlags.AutoSave);
                    seen.Add(note.Hidden.ToString());      // a note new to a state is hidden there
                    note.Hidden = false;
                    // In Chorus the note is shown and gets its own text. Going back to Verse with
                    // AutoSave stores that text for Chorus and brings back "Verse words".
                    note.Text = "Chorus words";
                    song.LoadStateDirect(song.FindState("Verse"), LoadStateFlags.AutoSave);
                    seen.Add(note.Text);
                    // Saved while Verse is current; reopening at Chorus then shows the text stored
                    // for Chorus.
                    song.Save(file, true);
                    app.CloseSong();

                    app.OpenSong(file, "Chorus");
                    var loaded = app.Song.ShowNotes[0];
                    seen.Add(loaded.Text + " " + loaded.ImageFile + " " + loaded.ImageScale);
                    var text = Path.Combine(Folder, "notes.txt");
                    using (var writer = new StreamWriter(text))
                    {
                        // One WrittenNoteAttribs shared by all notes, so a format already written
                        // is not written again: the second note, with the same size and boldness,
                        // has no format line.
                        var written = new ShowNote.WrittenNoteAttribs();
                        foreach (var n in app.Song.ShowNotes)
                            n.RenderExternal(writer, written);
                    }
                    export = File.ReadAllText(text);
                }
                finally
                {
                    app.CloseSong();
                }
            });

            Assert.Equal(new[] { "True", "Verse words", "Chorus words " + Path.Combine(Folder, "img", "chart.png") + " 0.5" }, seen);
            // In the expected export the image path is made relative to the song's folder and each
            // state's text follows its own {note-states:...} tag. The second note only has a
            // Chorus block, marked {note-hidden}.
            Assert.Equal("{note}\n{note-image:./img/chart.png}\n{note-imageScale:0.5}\n{note-format:20 Bold}\n" +
                "{note-states:Verse}\n\nVerse words\n\n\n{note-states:Chorus}\n\nChorus words\n\n\n" +
                "{note}\n\nWatch the drummer\n\n{note-states:Chorus}\n{note-hidden}\n\n", export);
        }
    }
}
