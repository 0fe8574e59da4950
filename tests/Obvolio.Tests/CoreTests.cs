/*
 * Checks the value helpers of Obvolio.Core and Obvolio.Utils by formatting, parsing and rejecting
 * fixed inputs, then asserting exact strings, numbers and byte codes. Each test builds its own
 * objects, so no test depends on another or on run order. The list test records its callbacks in a
 * log to fix the order and grouping of change events. The settings test uses Topten.JsonKit to
 * check a round trip and the loading of an older JSON shape.
 */
using System;
using System.Collections.Generic;
using Obvolio.Core;
using Obvolio.Utils;
using Topten.JsonKit;
using Xunit;

namespace Obvolio.Tests
{
    public class CoreTests
    {
        [Fact]
        public void ProgramNumber_FormatsParsesAndRejects()
        {
            // Program indexes are 0-based but shown 1-based, so 4 formats as "5". A bank above
            // zero sits from bit 7 up and is shown as a "bank:program" prefix, so (2 << 7) | 4 =
            // 260 reads "2:5".
            Assert.Equal("5", ProgramNumber.Format(4));
            Assert.Equal("2:5", ProgramNumber.Format((2 << 7) | 4));
            Assert.True(ProgramNumber.TryParse("2:5", out var banked));
            Assert.Equal((2 << 7) | 4, banked);
            // Shown numbers run from 1 to 128, so "0" and "129" fail just as the non-number "x"
            // does.
            Assert.False(ProgramNumber.TryParse("0", out _));
            Assert.False(ProgramNumber.TryParse("129", out _));
            Assert.False(ProgramNumber.TryParse("x", out _));
            // Adding steps across the 7-bit boundary: 127 + 1 gives 128, which is program 0 of
            // bank 1. Stepping below 0 stays at 0.
            Assert.Equal(128, ProgramNumber.Add(127, 1));
            Assert.Equal(0, ProgramNumber.Add(0, -1));
            // The mask holds the program, then one bank part at bit 8 and another at bit 16. These
            // are repacked into 7-bit fields at bits 0, 7 and 14.
            Assert.Equal((1 << 14 | 2 << 7) | 5, ProgramNumber.FromProgramMask(5 | 2 << 8 | 1 << 16));
        }

        [Fact]
        public void MusicalNote_FormatsParsesAndRejects()
        {
            // Note 60 is C4, which makes 0 C-1 and 1 C#-1, with the negative octave written after
            // the name.
            Assert.Equal("C4", MusicalNote.Format(60));
            Assert.Equal("C#-1", MusicalNote.Format(1));
            // Flat names are accepted, and Db4 is the same key as C#4, which is 61.
            Assert.Equal(61, MusicalNote.Parse("Db4"));
            Assert.Equal(61, MusicalNote.Parse(MusicalNote.FormatFull(61)));
            Assert.Equal(0, MusicalNote.Parse("C-1"));
            // H is not a note letter, an accidental must come before the octave, and a bare number
            // is not read as a note.
            Assert.Throws<FormatException>(() => MusicalNote.Parse("H4"));
            Assert.Throws<FormatException>(() => MusicalNote.Parse("G9#"));
            Assert.Throws<FormatException>(() => MusicalNote.Parse("128"));
            // Stepping "B3" (59) up by one gives 60, shown with its number in brackets.
            Assert.Equal("C4 (60)", MusicalNote.SpinnerFunction("B3", 1));
        }

        [Fact]
        public void MusicalInterval_FormatsAndParses()
        {
            // A positive interval gets an explicit plus sign, and zero is shown as the placeholder
            // passed in.
            Assert.Equal("+7", MusicalInterval.FormatShort(7, ""));
            Assert.Equal("-", MusicalInterval.FormatShort(0, "-"));
            // 14 semitones is 12 + 2, so -14 splits into one octave and two semitones going down.
            Assert.Equal("down 1 octave and 2 semitones", MusicalInterval.FormatLong(-14));
            Assert.Equal(-14, MusicalInterval.Parse(MusicalInterval.FormatComplete(-14)));
            // A word that is not an interval parses to 0 here instead of throwing.
            Assert.Equal(0, MusicalInterval.Parse("fifth"));
        }

        [Fact]
        public void IntRanges_ParsesNotesFormatsAndRejects()
        {
            var r = new IntRanges();
            // With note names on, "C-1-C#-1" is read as the range 0 to 1, even though its hyphens
            // also serve as minus signs. The three parts hold 3, 1 and 2 values, which makes six.
            r.Parse("C4-D4, 70, C-1-C#-1", true);
            Assert.Equal(6, r.IndexCount);
            Assert.Equal("60-62,70,0-1", r.Format(false));
            // Formatting back as notes turns the single value 70 into A#4.
            Assert.Equal("C4-D4,A#4,C-1-C#-1", r.Format(true));
            // An open-ended range fails, and so does a note name once note names are switched off.
            Assert.Throws<FormatException>(() => r.Parse("1-", false));
            Assert.Throws<FormatException>(() => r.Parse("C4", false));
            r.Parse(null, false);
            Assert.True(r.IsEmpty);
        }

        [Fact]
        public void SysexPattern_CompilesAndReportsErrors()
        {
            var p = new SysexPattern();
            p.RegisterVariable("cc", 1);
            p.RegisterVariable("val", 2);
            // Setting Pattern compiles it at once. ErrorMessage stays null on success, and Code
            // holds the compiled bytes.
            p.Pattern = "F0 43 10|cc val.msb val F7";
            Assert.Null(p.ErrorMessage);
            Assert.Equal(new byte[] { 1, 0xF0, 1, 0x43, 3, 0x10, 1, 0, 0x0F, 2, 2, 7, 0x7F, 2, 2, 0, 0x7F, 1, 0xF7, 0 }, p.Code);

            p.Pattern = "F0 43 zz F7";
            Assert.Equal("Unknown variable 'zz'", p.ErrorMessage);
            // After a failed compile, Code is left as a single 0 byte.
            Assert.Equal(new byte[] { 0 }, p.Code);

            p.Pattern = "F0 80 F7";
            Assert.Contains("below 80", p.ErrorMessage);
            p.Pattern = "43 F7";
            Assert.Contains("start with F0", p.ErrorMessage);

            // Names nobody registered are offered to ProvideVariable, as the sys-ex patcher numbers them.
            var q = new SysexPattern();
            // The callback registers the unknown name on the spot, so compiling goes on and "a"
            // compiles as 5.
            q.ProvideVariable = name => q.RegisterVariable(name, 5);
            q.Pattern = "F0 a F7";
            Assert.Null(q.ErrorMessage);
            Assert.Equal(new byte[] { 1, 0xF0, 2, 5, 0, 0x7F, 1, 0xF7, 0 }, q.Code);
        }

        [Fact]
        public void PanAndFade_LinearLaw()
        {
            // With the linear law and pan -0.5 (halfway left), the left side stays at full level
            // and the right side drops by the same half.
            Assert.Equal(1.0f, PanAndFade.CalculatePanLevel(-0.5f, PanningLaw.Linear, PanPlacement.Left));
            Assert.Equal(0.5f, PanAndFade.CalculatePanLevel(-0.5f, PanningLaw.Linear, PanPlacement.Right));
            // Full fade silences the rear, while the pre-insert-splitter placement is not faded.
            Assert.Equal(0.0f, PanAndFade.CalculateFadeLevel(1, PanningLaw.Linear, FadePlacement.Rear));
            Assert.Equal(1.0f, PanAndFade.CalculateFadeLevel(1, PanningLaw.Linear, FadePlacement.PreInsertSplitter));
            // Pan -0.5 is written as "L50", a side letter and a percentage, and parses back to the
            // same value. A word such as "left" is refused.
            Assert.Equal("L50", PanAndFade.FormatPan(-0.5));
            Assert.Equal(-0.5, PanAndFade.ParsePan("L50"));
            Assert.Equal(0.25, PanAndFade.ParseFade(PanAndFade.FormatFade(0.25)));
            Assert.Throws<FormatException>(() => PanAndFade.ParsePan("left"));
        }

        [Fact]
        public void ObservableList_ReportsChangesAndMoves()
        {
            var log = new List<string>();
            var list = new ObservableList<string>();
            list.onItemAdding = (i, x) => log.Add($"adding {i} {x}");
            list.onItemAdded = (i, x) => log.Add($"added {i} {x}");
            list.onItemRemoved = (i, x) => log.Add($"removed {i} {x}");
            list.onItemMoved = (f, t) => log.Add($"moved {f} {t}");
            list.onOrderChanged = () => log.Add("order");
            list.onLeaveBatch = () => log.Add("batch");

            // AddRange reports adding and added for each item with its index, then a single batch
            // end.
            list.AddRange(new[] { "a", "b", "c" });
            list.Move(0, 2);
            Assert.Equal(new[] { "b", "c", "a" }, list);
            // SetOrder fires one order event rather than one move per item.
            list.SetOrder(new[] { "a", "b", "c" });
            list.Remove("b");
            // Clear removes items from the last index down to 0, one event each, then fires one
            // batch end.
            list.Clear();

            Assert.Equal(new[] {
                "adding 0 a", "added 0 a", "adding 1 b", "added 1 b", "adding 2 c", "added 2 c", "batch",
                "moved 0 2", "batch", "order", "batch", "removed 1 b", "batch",
                "removed 1 c", "removed 0 a", "batch" }, log);
            // Ordering by an item the list doesn't hold throws.
            Assert.Throws<ArgumentException>(() => list.SetOrder(new[] { "x" }));
        }

        [Fact]
        public void AudioDriverSettings_RoundTripAndSharedModeConversion()
        {
            var json = Json.Format(new AudioDriverSettings { SampleRate = 48000, BufferSize = 256, SharedMode = true });
            var back = Json.Parse<AudioDriverSettings>(json);
            Assert.Equal(48000, back.SampleRate);
            Assert.Equal(256, back.BufferSize);
            Assert.True(back.SharedMode);

            // Settings with sample rate -1 and no shared-mode field load as 44100 Hz in shared
            // mode.
            var old = Json.Parse<AudioDriverSettings>("{\"sampleRate\":-1,\"bufferSize\":512}");
            Assert.Equal(44100, old.SampleRate);
            Assert.True(old.SharedMode);
        }
    }
}
