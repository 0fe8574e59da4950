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
    /// <summary>The controls library (part 004) on the GuiKit stand-in.</summary>
    public class ControlsTests
    {
        const string CurveJson = @"{
            ""name"": ""Test"",
            ""points"": [ { ""position"": 0, ""scalar"": 0 }, { ""position"": 0.5, ""db"": -12 }, { ""position"": 0.75, ""db"": 0 }, { ""position"": 1, ""db"": 6 } ],
            ""uiKinds"": { ""horizontalSlider"": { ""ticks"": [ { ""kind"": ""major"", ""db"": 0, ""label"": ""0"", ""snap"": true }, { ""kind"": ""minor"", ""db"": 12, ""label"": ""+12"" } ] } }
        }";

        static ControlCurve Curve() => Json.Parse<ControlCurve>(CurveJson);

        // A knob alone in a host, 100 x 100 points
        static (ViewHost host, Knob knob) HostKnob()
        {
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
            var centre = knob.ConvertCoordsTo(host.RootView, knob.VisibleBounds.Center);
            double fired = -1;
            knob.ValueChanged = v => fired = v;

            // The drag is measured from its first movement (5 points up): 40 more points = 0.4
            host.Drag(centre, new Vector(centre.X, centre.Y - 45), 9);

            Assert.Equal(0.6, knob.Value, 6);
            Assert.Equal(knob.Value, fired);
            Assert.Empty(PopupWindow.OpenWindows);
        }

        [Fact]
        public void Knob_CtrlClickGoesHomeAndKeysStep()
        {
            var (host, knob) = HostKnob();
            knob.Value = 0.9;
            host.Layout();
            var centre = knob.ConvertCoordsTo(host.RootView, knob.VisibleBounds.Center);

            Keyboard.SetKeyPressed(KeyCode.Control, true);
            try { host.Click(centre); }
            finally { Keyboard.SetKeyPressed(KeyCode.Control, false); }
            Assert.Equal(0.5, knob.Value);
            Assert.Empty(PopupWindow.OpenWindows);

            host.PressKey(KeyCode.PageUp);
            Assert.Equal(0.6, knob.Value, 6);
            host.PressKey(KeyCode.End);
            Assert.Equal(1.0, knob.Value);
        }

        [Fact]
        public void Knob_TypedEntrySetsValueOrRejects()
        {
            IQuickEntry knob = new DbKnob();
            Assert.True(knob.OnQuickEntry("-6"));
            Assert.Equal(Decibel.ToScalar(-6), ((Knob)knob).Value, 9);

            Assert.Equal("Invalid value", Assert.Throws<InvalidOperationException>(() => knob.OnQuickEntry("loud")).Message);
            Assert.Equal("Value out of range", Assert.Throws<InvalidOperationException>(() => knob.OnQuickEntry("20")).Message);
            Assert.Equal(Decibel.ToScalar(-6), ((Knob)knob).Value, 9);
        }

        [Fact]
        public void DbKnob_MapsUnityToThreeQuartersAndTopToPlus14dB()
        {
            var knob = new DbKnob();
            knob.Value = 1;
            Assert.Equal(0.75, knob.Position, 6);
            knob.Position = 1;
            Assert.Equal(14, Decibel.FromScalar(knob.Value), 4);
            knob.Position = 0.375;
            Assert.Equal(0.5, knob.Value, 6);
            Assert.Equal("+14.0 dB", knob.FormatValue(Decibel.ToScalar(14)));
        }

        #endregion

        #region Slider

        [Fact]
        public void Slider_KindsSetUpMappingTicksAndHome()
        {
            Obvolio.Slider.DefaultGainCurve = Curve();
            var gain = new Obvolio.Slider { Kind = SliderKind.Gain };
            Assert.Equal(1, gain.HomeValue);
            Assert.Equal(0.75, gain.ValueToPosition(1), 6);
            Assert.Single(gain.InplaceTicks);                       // the +12 dB tick is off the end
            Assert.Equal("-6.0 dB", gain.FormatValue(Decibel.ToScalar(-6)));

            var tempo = new Obvolio.Slider { Kind = SliderKind.Tempo };
            Assert.Equal(120, tempo.HomeValue);
            Assert.Equal(0.5, tempo.ValueToPosition(152.5), 6);
            Assert.Equal(5, tempo.Value);                           // raised to the floor

            var pan = new Obvolio.Slider { Kind = SliderKind.Pan };
            Assert.Equal(0, pan.PositionToValue(0.505));            // snaps to centre
            Assert.Equal(-1, pan.PositionToValue(0));

            var percent = new Obvolio.Slider { Kind = SliderKind.Percent };
            Assert.Equal(11, percent.InplaceTicks.Count);
            Assert.Equal(0.25, percent.ParseValue("25"), 9);

            Obvolio.Slider.DefaultGainCurve = ControlCurve.LinearStub;   // live gain sliders follow
            Assert.Equal(1, gain.ValueToPosition(1), 9);
            Assert.Equal(0.5, tempo.ValueToPosition(152.5), 6);
        }

        [Fact]
        public void Slider_TypedEntryChecksRangeThroughCurve()
        {
            Obvolio.Slider.DefaultGainCurve = Curve();
            IQuickEntry slider = new Obvolio.Slider { Kind = SliderKind.Gain };
            Assert.True(slider.OnQuickEntry("-12"));
            Assert.Equal(0.5, ((Obvolio.Slider)slider).Position, 6);
            Assert.Throws<InvalidOperationException>(() => slider.OnQuickEntry("+7"));
        }

        #endregion

        #region Fields

        [Fact]
        public void Fields_FormatAndParseTheirValues()
        {
            var db = new DbField { Value = 0.5 };
            Assert.Equal("-6.0 dB", db.Text);
            db.Text = "-∞";
            Assert.Equal(0, db.Value);
            db.Text = "nonsense";
            Assert.Equal(db.DefaultValue, db.Value);

            var pc = new PercentageField { MinValue = 0, MaxValue = 1, Value = 0.755 };
            Assert.Equal("75.5%", pc.Text);
            pc.Text = "150";
            Assert.Equal(1, pc.Value);

            var note = new NoteField { Value = 61 };
            Assert.Equal(61, MusicalNote.Parse(note.Text));
            note.Text = "C4";
            Assert.Equal(60, note.Value);

            var interval = new IntervalField { Value = -7 };
            Assert.Equal(-7, interval.Value);

            var prog = new ProgramNumberField { Value = (2 << 7) | 4 };
            Assert.Equal("2:5", prog.Text);
            prog.Text = "129";
            Assert.False(prog.IsValid);

            var pos = new TransportPositionField { Value = TransportPosition.FromMusical(4, 1.5) };
            Assert.Equal("5.2.50", pos.Text);
            pos.Text = "1:02.500";
            Assert.True(pos.Value.IsRealTime);
            Assert.Equal(62.5, pos.Value.RealTimeValue, 6);
            pos.Text = "0.1";
            Assert.False(pos.IsValid);

            var mask = new ProgramMaskField(false) { Value = ProgramMask.Make(4, -1, 2) };
            Assert.Equal("2.-.5", mask.Text);
            mask.Text = "Any";
            Assert.Equal(-1, mask.Value);
            mask.Text = "1.2.129";
            Assert.False(mask.IsValid);

            var rpn = new RpnNumberField { Value = (1 << 7) | 5 };
            Assert.Equal("1.5", rpn.Text);
            rpn.Text = "127.127";
            rpn.Spin(1);
            Assert.Equal(RpnNumber.MaxValue, rpn.Value);
        }

        [Fact]
        public void Fields_TypingAndSpinnerEditText()
        {
            var field = new DbField { Value = 1 };
            var root = new FrameLayout { InitSubViews = new View[] { field } };
            var host = new ViewHost(root, 200, 40);
            field.TakeFocus(true);
            Assert.True(Application.IsTextFieldFocused);

            host.TypeText("-3");                                    // replaces the selected text
            host.PressKey(KeyCode.Return);                          // commits: focus goes, field re-formats
            Assert.Equal("-3.0 dB", field.Text);
            Assert.False(Application.IsTextFieldFocused);

            field.Spin(1);
            Assert.Equal("-2.9 dB", field.Text);
        }

        [Fact]
        public void CCNumberField_RangeFollowsControllerKind()
        {
            var field = new CCNumberField { Value = 100 };
            field.ControllerKind = ControllerKind.CCFine;
            Assert.Equal(31, field.MaxValue);
            Assert.Equal("31", field.Text);

            field.ControllerKind = ControllerKind.RPNCoarse;
            field.Value = 16000;
            Assert.Equal(16000, field.Value);

            field.ControllerKind = ControllerKind.PitchBend;
            Assert.False(field.Enabled);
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

            host.Click(Centre(1002));                               // channel 3 alone
            Assert.Equal(0x0004u, bar.ChannelMask);
            Keyboard.SetKeyPressed(KeyCode.Control, true);
            try
            {
                host.Click(Centre(1000));                           // Ctrl adds channel 1
                host.Click(Centre(1002));                           // and removes 3
            }
            finally { Keyboard.SetKeyPressed(KeyCode.Control, false); }
            Assert.Equal(0x0001u, bar.ChannelMask);
            Assert.Equal(3, changes);

            bar.ChannelMask = 0xFFFF;                               // Omni alone stands for all channels
            Assert.Equal(0xFFFFu, bar.ChannelMask);
            Assert.False(bar.FindViewByInternalId(1000).StateChecked);

            bar.MultiSelect = false;
            bar.Channel = 9;
            Assert.Equal(9, bar.Channel);
            Assert.Throws<InvalidOperationException>(() => { bar.MultiSelect = true; bar.Channel = 1; });
        }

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
            foreach (var x in new[] { c, loose, a, b })
                view.AddComponent(x);
            view.AddWire(new Wire(a, "Out", b, "In", "audio"));
            view.AddWire(new Wire(b, "Out", c, "In", "audio"));

            view.AutoArrange(false);

            Assert.True(a.Position.X < b.Position.X && b.Position.X < c.Position.X);
            var cells = new[] { a, b, c, loose }.Select(x => x.Position).Distinct().Count();
            Assert.Equal(4, cells);
        }

        [Fact]
        public void ControlCurve_MapsPositionsToLevelsAndBack()
        {
            var c = Curve();
            Assert.Equal("Test", c.Name);
            Assert.Equal(0, c.PositionToScalar(0));
            Assert.Equal(1, c.PositionToScalar(0.75), 9);
            Assert.Equal(-6, Decibel.FromScalar(c.PositionToScalar(0.625)), 6);   // straight in dB
            Assert.Equal(0.625, c.ScalarToPosition(Decibel.ToScalar(-6)), 6);
            Assert.True(c.ScalarToPosition(Decibel.ToScalar(12)) > 1);             // past the end
            Assert.Equal(0.25, c.ScalarToPosition(c.PositionToScalar(0.25)), 6);   // scalar segment
            Assert.Equal(ControlCurve.UITickKind.Major, c.UIKinds["horizontalSlider"].Ticks[0].Kind);
            Assert.Equal(0.3, ControlCurve.LinearStub.PositionToScalar(0.3), 9);
        }
    }
}
