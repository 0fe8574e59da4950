/*
 * Drives Obvolio's controls through a ViewHost, which lays out a view tree, renders it, and
 * replays clicks, drags and key presses given in root-view coordinates. Each test builds its
 * control, often inside a FrameLayout, then checks the values, text, focus or pixels that result.
 * Several tests rely on process-wide state: Slider.DefaultGainCurve, the Keyboard pressed-key
 * state, PopupWindow.OpenWindows and Application.IsTextFieldFocused. Tests that hold Control
 * release it in a finally block, so a failure cannot leave it held for later tests. Small nested
 * classes supply the components, time scale, data and site callbacks that the wiring, timeline,
 * ticker and table views call into.
 */
using System;
using System.Linq;
using Obvolio;
using Obvolio.Core;
using Obvolio.Utils;
using Obvolio.Wiring;
using Topten.GuiKit;
using Topten.JsonKit;
using Xunit;

namespace Obvolio.Tests
{
    /// <summary>The controls library (Obvolio.Controls) on the GuiKit stand-in.</summary>
    public class ControlsTests
    {
        /// <summary>
        /// Curve points: position 0 is silence (scalar 0), 0.5 is -12 dB, 0.75 is unity (0 dB) and
        /// 1 is +6 dB. The +12 dB tick lies past the +6 dB top, so a slider using this curve keeps
        /// only the 0 dB tick.
        /// </summary>
        const string CurveJson = @"{
            ""name"": ""Test"",
            ""points"": [ { ""position"": 0, ""scalar"": 0 }, { ""position"": 0.5, ""db"": -12 }, { ""position"": 0.75, ""db"": 0 }, { ""position"": 1, ""db"": 6 } ],
            ""uiKinds"": { ""horizontalSlider"": { ""ticks"": [ { ""kind"": ""major"", ""db"": 0, ""label"": ""0"", ""snap"": true }, { ""kind"": ""minor"", ""db"": 12, ""label"": ""+12"" } ] } }
        }";

        /// <summary>
        /// Each call parses CurveJson again, so every test gets its own ControlCurve object.
        /// </summary>
        static ControlCurve Curve() => Json.Parse<ControlCurve>(CurveJson);

        // A knob alone in a host, 100 x 100 points
        static (ViewHost host, Knob knob) HostKnob()
        {
            // HomeValue 0.5 is the value a Ctrl-click returns to in
            // Knob_CtrlClickGoesHomeAndKeysStep.
            var knob = new Knob { HomeValue = 0.5 };
            var root = new FrameLayout { InitSubViews = new View[] { knob } };
            return (new ViewHost(root, 100, 100), knob);
        }

        #region Knob

        [Fact]
        public void Knob_DragUpRaisesValueByDistanceOverSensitivity()
        {
            var (host, knob) = HostKnob();
            knob.Value = 0.2;
            host.Layout();
            // host.Drag and host.Click take root-view coordinates, so the knob's centre is
            // converted from its own space first.
            var centre = knob.ConvertCoordsTo(host.RootView, knob.VisibleBounds.Center);
            double fired = -1;
            knob.ValueChanged = v => fired = v;

            // The drag is measured from its first movement (5 points up): 40 more points = 0.4
            host.Drag(centre, new Vector(centre.X, centre.Y - 45), 9);

            // 45 points up in 9 steps is 5 points per step; the first 5 are not counted, so 40
            // points add 0.4 and 0.2 becomes 0.6. That means 100 points of drag span the whole 0
            // to 1 range.
            Assert.Equal(0.6, knob.Value, 6);
            Assert.Equal(knob.Value, fired);
            // A plain drag must not open any popup window.
            Assert.Empty(PopupWindow.OpenWindows);
        }

        [Fact]
        public void Knob_CtrlClickGoesHomeAndKeysStep()
        {
            var (host, knob) = HostKnob();
            knob.Value = 0.9;
            host.Layout();
            var centre = knob.ConvertCoordsTo(host.RootView, knob.VisibleBounds.Center);

            // Control is pressed through the shared Keyboard state, so the finally block must
            // release it even when the click throws.
            Keyboard.SetKeyPressed(KeyCode.Control, true);
            try { host.Click(centre); }
            finally { Keyboard.SetKeyPressed(KeyCode.Control, false); }
            Assert.Equal(0.5, knob.Value);
            Assert.Empty(PopupWindow.OpenWindows);

            // PageUp steps by 0.1, taking the home value 0.5 to 0.6; End then jumps straight to
            // the top value 1.0.
            host.PressKey(KeyCode.PageUp);
            Assert.Equal(0.6, knob.Value, 6);
            host.PressKey(KeyCode.End);
            Assert.Equal(1.0, knob.Value);
        }

        [Fact]
        public void Knob_TypedEntrySetsValueOrRejects()
        {
            // DbKnob is used through IQuickEntry, so the text is read as decibels and stored as a
            // linear scalar.
            IQuickEntry knob = new DbKnob();
            Assert.True(knob.OnQuickEntry("-6"));
            Assert.Equal(Decibel.ToScalar(-6), ((Knob)knob).Value, 9);

            // Rejected input throws InvalidOperationException rather than returning false, and the
            // message tells unparseable text apart from a number outside the knob's range (+20 dB
            // is above its +14 dB top).
            Assert.Equal("Invalid value", Assert.Throws<InvalidOperationException>(() => knob.OnQuickEntry("loud")).Message);
            Assert.Equal("Value out of range", Assert.Throws<InvalidOperationException>(() => knob.OnQuickEntry("20")).Message);
            // Neither failed entry changes the value set by the earlier "-6".
            Assert.Equal(Decibel.ToScalar(-6), ((Knob)knob).Value, 9);
        }

        [Fact]
        public void DbKnob_MapsUnityToThreeQuartersAndTopToPlus14dB()
        {
            var knob = new DbKnob();
            knob.Value = 1;
            // Unity gain (scalar 1, 0 dB) sits three quarters of the way along the knob's travel.
            Assert.Equal(0.75, knob.Position, 6);
            knob.Position = 1;
            Assert.Equal(14, Decibel.FromScalar(knob.Value), 4);
            knob.Position = 0.375;
            // Half of unity's position (0.375) gives half the unity scalar (0.5).
            Assert.Equal(0.5, knob.Value, 6);
            // Formatting puts an explicit plus sign on positive levels and shows one decimal
            // place.
            Assert.Equal("+14.0 dB", knob.FormatValue(Decibel.ToScalar(14)));
        }

        #endregion

        #region Slider

        [Fact]
        public void Slider_KindsSetUpMappingTicksAndHome()
        {
            // DefaultGainCurve is static, so it is set before the slider is made;
            // Slider_TypedEntryChecksRangeThroughCurve sets it again rather than relying on this
            // test.
            Obvolio.Slider.DefaultGainCurve = Curve();
            var gain = new Obvolio.Slider { Kind = SliderKind.Gain };
            Assert.Equal(1, gain.HomeValue);
            Assert.Equal(0.75, gain.ValueToPosition(1), 6);
            // The JSON declares two ticks, but only the 0 dB one lies within the curve's +6 dB
            // top.
            Assert.Single(gain.InplaceTicks);                       // the +12 dB tick is off the end
            Assert.Equal("-6.0 dB", gain.FormatValue(Decibel.ToScalar(-6)));

            var tempo = new Obvolio.Slider { Kind = SliderKind.Tempo };
            Assert.Equal(120, tempo.HomeValue);
            Assert.Equal(0.5, tempo.ValueToPosition(152.5), 6);
            Assert.Equal(5, tempo.Value);                           // raised to the floor

            var pan = new Obvolio.Slider { Kind = SliderKind.Pan };
            // 0.505 is just off the middle of the pan travel and still gives exactly 0, while the
            // left end gives full left (-1).
            Assert.Equal(0, pan.PositionToValue(0.505));            // snaps to centre
            Assert.Equal(-1, pan.PositionToValue(0));

            var percent = new Obvolio.Slider { Kind = SliderKind.Percent };
            Assert.Equal(11, percent.InplaceTicks.Count);
            // Percent sliders take typed text as whole percentages, so "25" becomes 0.25.
            Assert.Equal(0.25, percent.ParseValue("25"), 9);

            Obvolio.Slider.DefaultGainCurve = ControlCurve.LinearStub;   // live gain sliders follow
            // With the new curve, the gain slider made earlier now maps 1 to the top, while the
            // tempo slider's mapping stays the same.
            Assert.Equal(1, gain.ValueToPosition(1), 9);
            Assert.Equal(0.5, tempo.ValueToPosition(152.5), 6);
        }

        [Fact]
        public void Slider_TypedEntryChecksRangeThroughCurve()
        {
            Obvolio.Slider.DefaultGainCurve = Curve();
            IQuickEntry slider = new Obvolio.Slider { Kind = SliderKind.Gain };
            Assert.True(slider.OnQuickEntry("-12"));
            // "-12" goes through the curve to position 0.5, the curve's second point.
            Assert.Equal(0.5, ((Obvolio.Slider)slider).Position, 6);
            // +7 dB is past the curve's +6 dB end, so the entry is refused.
            Assert.Throws<InvalidOperationException>(() => slider.OnQuickEntry("+7"));
        }

        #endregion

        #region Fields

        [Fact]
        public void Fields_FormatAndParseTheirValues()
        {
            var db = new DbField { Value = 0.5 };
            // 0.5 is about -6.02 dB, shown rounded to one decimal place.
            Assert.Equal("-6.0 dB", db.Text);
            db.Text = "-∞";
            Assert.Equal(0, db.Value);
            db.Text = "nonsense";
            // Text that cannot be parsed resets the field to its DefaultValue instead of keeping
            // the old value.
            Assert.Equal(db.DefaultValue, db.Value);

            var pc = new PercentageField { MinValue = 0, MaxValue = 1, Value = 0.755 };
            Assert.Equal("75.5%", pc.Text);
            pc.Text = "150";
            // Typed percentages above MaxValue are clamped: 150 becomes 1, not 1.5.
            Assert.Equal(1, pc.Value);

            var note = new NoteField { Value = 61 };
            Assert.Equal(61, MusicalNote.Parse(note.Text));
            note.Text = "C4";
            // "C4" parses to note number 60.
            Assert.Equal(60, note.Value);

            var interval = new IntervalField { Value = -7 };
            Assert.Equal(-7, interval.Value);

            // The value packs the bank above bit 7 and the program in the low 7 bits: (2 << 7) | 4
            // is 260, shown as "2:5" with a one-based program number.
            var prog = new ProgramNumberField { Value = (2 << 7) | 4 };
            Assert.Equal("2:5", prog.Text);
            prog.Text = "129";
            Assert.False(prog.IsValid);

            var pos = new TransportPositionField { Value = TransportPosition.FromMusical(4, 1.5) };
            // Bar 4 beat 1.5 (zero-based) is shown one-based as "5.2", with the beat fraction in
            // hundredths.
            Assert.Equal("5.2.50", pos.Text);
            pos.Text = "1:02.500";
            Assert.True(pos.Value.IsRealTime);
            // Text in minutes:seconds form switches the field to real time: 1 minute 2.5 seconds
            // is 62.5.
            Assert.Equal(62.5, pos.Value.RealTimeValue, 6);
            pos.Text = "0.1";
            Assert.False(pos.IsValid);

            var mask = new ProgramMaskField(false) { Value = ProgramMask.Make(4, -1, 2) };
            // The text shows the arguments of Make in reverse order, the -1 as "-", and the
            // program (4) one-based as 5.
            Assert.Equal("2.-.5", mask.Text);
            mask.Text = "Any";
            // "Any" sets the whole mask to -1.
            Assert.Equal(-1, mask.Value);
            mask.Text = "1.2.129";
            Assert.False(mask.IsValid);

            var rpn = new RpnNumberField { Value = (1 << 7) | 5 };
            Assert.Equal("1.5", rpn.Text);
            rpn.Text = "127.127";
            // Spinning up from the highest RPN number stays at RpnNumber.MaxValue.
            rpn.Spin(1);
            Assert.Equal(RpnNumber.MaxValue, rpn.Value);
        }

        [Fact]
        public void Fields_TypingAndSpinnerEditText()
        {
            var field = new DbField { Value = 1 };
            var root = new FrameLayout { InitSubViews = new View[] { field } };
            var host = new ViewHost(root, 200, 40);
            // TakeFocus(true) leaves the field's text selected, so the typing below replaces it.
            field.TakeFocus(true);
            Assert.True(Application.IsTextFieldFocused);

            host.TypeText("-3");                                    // replaces the selected text
            host.PressKey(KeyCode.Return);                          // commits: focus goes, field re-formats
            Assert.Equal("-3.0 dB", field.Text);
            Assert.False(Application.IsTextFieldFocused);

            field.Spin(1);
            // One spin step is 0.1 dB: -3.0 becomes -2.9.
            Assert.Equal("-2.9 dB", field.Text);
        }

        [Fact]
        public void CCNumberField_RangeFollowsControllerKind()
        {
            var field = new CCNumberField { Value = 100 };
            field.ControllerKind = ControllerKind.CCFine;
            // Switching to CCFine lowers the range to 0–31 and clamps the existing 100 down to 31.
            Assert.Equal(31, field.MaxValue);
            Assert.Equal("31", field.Text);

            field.ControllerKind = ControllerKind.RPNCoarse;
            field.Value = 16000;
            // RPNCoarse allows values far above the 7-bit controller range.
            Assert.Equal(16000, field.Value);

            field.ControllerKind = ControllerKind.PitchBend;
            Assert.False(field.Enabled);
            // Pitch bend takes no number, so the field is disabled and its value set to 0.
            Assert.Equal(0, field.Value);
        }

        #endregion

        [Fact]
        public void MidiChannelBar_ClicksEditTheMask()
        {
            var bar = new MidiChannelBar();
            var host = new ViewHost(new FrameLayout { InitSubViews = new View[] { bar } }, 600, 40);
            host.Layout();
            Vector Centre(int id)
            {
                var b = bar.FindViewByInternalId(id);
                return b.ConvertCoordsTo(host.RootView, b.VisibleBounds.Center);
            }
            int changes = 0;
            bar.Changed = () => changes++;

            // Buttons with internal ids from 1000 are the channels counted from 1, and channel n
            // is mask bit n - 1. A plain click selects one channel alone.
            host.Click(Centre(1002));                               // channel 3 alone
            Assert.Equal(0x0004u, bar.ChannelMask);
            Keyboard.SetKeyPressed(KeyCode.Control, true);
            try
            {
                host.Click(Centre(1000));                           // Ctrl adds channel 1
                host.Click(Centre(1002));                           // and removes 3
            }
            finally { Keyboard.SetKeyPressed(KeyCode.Control, false); }
            // With Ctrl each click toggles one channel, so 0x0004 plus channel 1 minus channel 3
            // leaves 0x0001.
            Assert.Equal(0x0001u, bar.ChannelMask);
            // Changed fires once for each of the three clicks.
            Assert.Equal(3, changes);

            bar.ChannelMask = 0xFFFF;                               // Omni alone stands for all channels
            Assert.Equal(0xFFFFu, bar.ChannelMask);
            Assert.False(bar.FindViewByInternalId(1000).StateChecked);

            bar.MultiSelect = false;
            bar.Channel = 9;
            Assert.Equal(9, bar.Channel);
            // Setting Channel is only allowed in single-select mode.
            Assert.Throws<InvalidOperationException>(() => { bar.MultiSelect = true; bar.Channel = 1; });
        }

        /// <summary>
        /// One audio input named "In" and one audio output named "Out", enough for a Wire to join
        /// two boxes by port name.
        /// </summary>
        class Box : Component
        {
            public Box(string name) { Name = name; }
            public string Name;
            public override string DisplayName => Name;
            public override int InputPortCount => 1;
            public override string InputPortName(int index) => "In";
            public override string InputPortKind(int index) => "audio";
            public override int OutputPortCount => 1;
            public override string OutputPortName(int index) => "Out";
            public override string OutputPortKind(int index) => "audio";
        }

        [Fact]
        public void WiringView_AutoArrangePlacesChainLeftToRightInDistinctCells()
        {
            var view = new WiringView();
            new ViewHost(new FrameLayout { InitSubViews = new View[] { view } }, 800, 400);
            var a = new Box("a");
            var b = new Box("b");
            var c = new Box("c");
            var loose = new Box("loose");
            // The boxes are added out of chain order, so the left-to-right result must come from
            // the wires, not from insertion order.
            foreach (var x in new[] { c, loose, a, b })
                view.AddComponent(x);
            view.AddWire(new Wire(a, "Out", b, "In", "audio"));
            view.AddWire(new Wire(b, "Out", c, "In", "audio"));

            view.AutoArrange(false);

            Assert.True(a.Position.X < b.Position.X && b.Position.X < c.Position.X);
            var cells = new[] { a, b, c, loose }.Select(x => x.Position).Distinct().Count();
            // The unwired box must also get a cell of its own, with no two boxes sharing a
            // position.
            Assert.Equal(4, cells);
        }

        [Fact]
        public void WiringView_DroppingWireEndOnAnotherPortRetargetsIt()
        {
            var site = new WiringSite();
            // PortsVisible false shows boxes collapsed, which puts their input ports where the
            // comment below says.
            var view = new WiringView { Site = site, PortsVisible = false };
            var host = new ViewHost(new FrameLayout { InitSubViews = new View[] { view } }, 800, 400);
            var a = new Box("a") { Position = new Vector(120, 100) };
            var b = new Box("b") { Position = new Vector(420, 60) };
            var c = new Box("c") { Position = new Vector(420, 250) };
            foreach (var x in new[] { a, b, c })
                view.AddComponent(x);
            var wire = new Wire(a, "Out", b, "In", "audio");
            view.AddWire(wire);
            view.SetSelection(wire);

            // A collapsed box's input is the middle of its left side (boxes are 150 wide)
            host.Drag(new Vector(345, 60), new Vector(360, 250));

            // The site's OnEditWireTarget records the new target port.
            Assert.Equal("c", site.Target?.Component.DisplayName);
            using (var img = host.Render())
            using (var bmp = SkiaSharp.SKBitmap.FromImage(img))
                Assert.Equal(bmp.GetPixel(600, 350), bmp.GetPixel(335, 250));   // the dragged wire's overlay is gone
        }

        [Fact]
        public void WiringView_BoxSelectDraggedUpLeftSpansFromPressPoint()
        {
            var view = new WiringView { Site = new WiringSite(), PortsVisible = false };
            var host = new ViewHost(new FrameLayout { InitSubViews = new View[] { view } }, 800, 400);
            var a = new Box("a") { Position = new Vector(400, 200) };
            view.AddComponent(a);

            // The press is below and right of the box, the release above and left, so the
            // rectangle has to be built from both corners whatever the drag direction.
            host.Drag(new Vector(700, 380), new Vector(100, 20));

            Assert.True(view.IsSelected(a));
        }

        [Fact]
        public void SoloModeButton_NoSoloHidesAndClearsFlags_LaterStatesShowIt()
        {
            // GoneWhenHidden makes the hidden state Gone (taking no space) rather than merely
            // invisible.
            var button = new SoloModeButton { GoneWhenHidden = true, SoloState = SoloState.Solo };
            button.SoloState = SoloState.NoSolo;
            Assert.Equal(Visibility.Gone, button.Visibility);
            // Going to NoSolo also clears the checked state left from Solo.
            Assert.False(button.StateChecked);

            button.SoloState = SoloState.NotSolo;
            Assert.Equal(Visibility.Visible, button.Visibility);
        }

        /// <summary>
        /// Accepts every new or edited wire and keeps the last target port passed to
        /// OnEditWireTarget.
        /// </summary>
        class WiringSite : IWiringViewSite
        {
            public PortSpec Target;
            public void OnSelectionChanged() { }
            public void OnCancelAutoLayout() { }
            public void OnDoubleClick() { }
            public bool OnCanAddWire(PortSpec from, PortSpec to) => true;
            public void OnAddWire(PortSpec from, PortSpec to) { }
            public bool OnEditWireSource(Wire wire, PortSpec from) => true;
            public bool OnEditWireTarget(Wire wire, PortSpec to) { Target = to; return true; }
            public void OnAddPopup(Rectangle addButtonRect) { }
        }

        [Fact]
        public void SlotButton_SurvivesKeyDownAndUp()
        {
            var button = new SlotButton("Slot") { HasDisclosureArrow = true };
            int clicks = 0;
            button.DisclosureArrowClick = () => clicks++;
            var host = new ViewHost(new FrameLayout { InitSubViews = new View[] { button } }, 200, 40);
            button.TakeFocus(true);

            // Space on the focused button fires the disclosure arrow callback once; the Escape
            // that follows must not fire it again.
            host.PressKey(KeyCode.Space);
            host.PressKey(KeyCode.Escape);

            Assert.Equal(1, clicks);
        }

        /// <summary>
        /// 3840 units make a bar of four 960-unit beats; there are 32 bars, the play position is
        /// the start of bar 5, and every unit is 500 microseconds.
        /// </summary>
        class TimeScale : IMusicalTimeScale
        {
            public long Length => 32 * 3840;
            public long DisplayLength => Length;
            public long Position => 5 * 3840;
            public long ShortestBarInOpaqueUnits => 3840;
            public System.Collections.Generic.IReadOnlyList<TimeScaleSignature> TimeSignatures { get; } = new[] { new TimeScaleSignature { numerator = 4, opaqueUnitsPerBeat = 960 } };
            public int FindTimeSigAtPosition(long position) => 0;
            /// <summary>
            /// Bar numbers here are zero-based, and the beat is the remainder within the bar
            /// divided by 960.
            /// </summary>
            public MusicalPosition ConvertPositionToMusicalPosition(long position) => new MusicalPosition((int)(position / 3840), position % 3840 / 960.0);
            public long ConvertMusicalPositionToPosition(MusicalPosition position) => (long)((position.barNumber * 4 + position.beat) * 960);
            public long ConvertPositionToMicros(long position) => position * 500;
            public long ConvertMicrosToPosition(long micros) => micros / 500;
        }

        class TimelineSite : ITimelineSite
        {
            /// <summary>
            /// Holds the last position passed to OnPlayPositionChanged, -1 until one is reported.
            /// </summary>
            public long Reported = -1;
            public void OnSelectedValueChanged() { }
            public void OnViewRangeChanged() { }
            public void OnPlayRangeChanged() { }
            public void OnPlayPositionChanged(long position) { Reported = position; }
            public void OnStartedDraggingPlayPosition() { }
            public void OnFinishedDraggingPlayPosition() { }
        }

        [Fact]
        public void TimelineView_DraggingPlayMarkerMovesPlayPosition()
        {
            var site = new TimelineSite();
            var timeline = new TimelineView { Timescale = new TimeScale(), Site = site };
            var host = new ViewHost(new FrameLayout { InitSubViews = new View[] { timeline } }, 640, 100);
            host.Layout();
            double x = timeline.WorldToView(timeline.PlayPosition);
            var content = timeline.SubViews.OfType<TimelineContentView>().Single();
            // The x is the play marker's place in timeline coordinates; the y is 5 points into the
            // content view, which grabs the marker by its top.
            var from = new Vector(timeline.ConvertCoordsTo(host.RootView, new Vector(x, 0)).X, content.ConvertCoordsTo(host.RootView, new Vector(0, 5)).Y);

            // Grabbed by its top; the marker follows from the second movement (2 points in)
            host.Drag(from, new Vector(from.X + 100, from.Y), 50);

            // The drag covers 100 points in 50 steps of 2, so the marker ends a little under 100
            // points right of where it started; the range allows for that.
            Assert.InRange(timeline.PlayPosition, timeline.ViewToWorld(x + 90), timeline.ViewToWorld(x + 100));
            // The site must receive exactly the play position the timeline ends with.
            Assert.Equal(timeline.PlayPosition, site.Reported);
        }

        class Songs : SimpleTickerView.IDataProvider
        {
            static readonly string[] Names = { "Intro", "Opener", "Ballad", "Encore", "Outro", "Bonus", "Finale" };
            public int GetItemCount() => Names.Length;
            public string GetItemText(int item) => Names[item];
        }

        [Fact]
        public void SimpleTickerView_ClickReportsItemAndSelectedItemIsCentred()
        {
            var ticker = new SimpleTickerView { Provider = new Songs() };
            int clicked = -1;
            ticker.ItemClicked = i => clicked = i;
            var host = new ViewHost(new FrameLayout { InitSubViews = new View[] { ticker } }, 300, 60);
            host.Layout();

            // Item 3's centre is converted from the list's coordinates to the root, where
            // host.Click expects them.
            host.Click(ticker.List.ConvertCoordsTo(host.RootView, ticker.List.GetItemRect(3).Center));
            Assert.Equal(3, clicked);

            ticker.SelectedItem = 5;
            // Converted into the ticker's own coordinates, since it is compared with the ticker's
            // VisibleBounds.
            var centre = ticker.List.ConvertCoordsTo(ticker, ticker.List.GetItemRect(5).Center);
            // Selecting item 5 must scroll the list so that item sits within half a point of the
            // ticker's horizontal centre.
            Assert.Equal(ticker.VisibleBounds.Center.X, centre.X, 0.5);
        }

        class Row : TableRow
        {
            /// <summary>
            /// Each row holds three 60-point buttons with internal ids 1 to 3, and its SlotColor is
            /// the background checked by the test.
            /// </summary>
            public Row(BasicColor color) : base("TableRow")
            {
                for (int i = 1; i <= 3; i++)
                    SubViews.Add(new Button("cell " + i) { InternalId = i, Width = 60 });
                SlotColor = color;
            }

            public override string OnGetClassName() => "Row";
        }

        class Table : TableViewUngrouped
        {
            public Table() : base(Enumerable.Range(0, 3).Select(i => new ColumnHeaders.Column { Title = "c" + i, Width = 100 }).ToArray()) { }
            public override int GetItemCount() => 3;
            /// <summary>
            /// Only row 1 is red, so the pixel test can tell its slot colour apart from the
            /// uncoloured rows.
            /// </summary>
            public override View GetItemView(int row) => new Row(row == 1 ? BasicColor.Red : BasicColor.None);
        }

        [Fact]
        public void TableRow_DrawsSlotColourAndArrowsMoveBetweenCells()
        {
            var table = new Table();
            var host = new ViewHost(new FrameLayout { InitSubViews = new View[] { table } }, 360, 200);
            host.Layout();
            var row = table.VirtualList.FindActiveItem<View>(1);

            // A point 5 points inside the row's right edge, halfway down, in root coordinates for
            // sampling the rendered image.
            var edge = row.ConvertCoordsTo(host.RootView, new Vector(row.Frame.Width - 5, row.Frame.Height / 2));
            using (var img = host.Render())
            using (var bmp = SkiaSharp.SKBitmap.FromImage(img))
                Assert.Equal(BasicColors.BackgroundColors[(int)BasicColor.Red].ToARGB(), (uint)bmp.GetPixel((int)edge.X, (int)edge.Y));

            row.SubViews[0].TakeFocus(true);
            host.PressKey(KeyCode.Right);
            Assert.Same(row.SubViews[1], host.FocusedView);
            host.PressKey(KeyCode.Right);
            host.PressKey(KeyCode.Left);
            // Right moves focus from cell 1 to cell 2; Right then Left goes to cell 3 and back,
            // ending again on cell 2.
            Assert.Same(row.SubViews[1], host.FocusedView);
        }

        [Fact]
        public void ControlCurve_MapsPositionsToLevelsAndBack()
        {
            var c = Curve();
            Assert.Equal("Test", c.Name);
            Assert.Equal(0, c.PositionToScalar(0));
            Assert.Equal(1, c.PositionToScalar(0.75), 9);
            // Between the 0.5 (-12 dB) and 0.75 (0 dB) points the curve is straight in decibels,
            // so 0.625 gives -6 dB.
            Assert.Equal(-6, Decibel.FromScalar(c.PositionToScalar(0.625)), 6);   // straight in dB
            Assert.Equal(0.625, c.ScalarToPosition(Decibel.ToScalar(-6)), 6);
            // Levels beyond the last point give positions past 1 rather than being clamped.
            Assert.True(c.ScalarToPosition(Decibel.ToScalar(12)) > 1);             // past the end
            // 0.25 lies in the first segment, which ends at a point given as a scalar, and still
            // maps back to the same position.
            Assert.Equal(0.25, c.ScalarToPosition(c.PositionToScalar(0.25)), 6);   // scalar segment
            Assert.Equal(ControlCurve.UITickKind.Major, c.UIKinds["horizontalSlider"].Ticks[0].Kind);
            // LinearStub maps position to scalar unchanged.
            Assert.Equal(0.3, ControlCurve.LinearStub.PositionToScalar(0.3), 9);
        }
    }
}
