/*
 * Builds a vertical panel of controls with sample data, lays it out in a 760 by 850 host, saves a
 * PNG and then simulates one knob drag, printing the value around it. The demo classes supply the
 * beats, peaks, time scale, waveform, table rows and wiring replies. The gain curve is loaded from
 * the application folder and assigned before any control is created. Main returns 0 when it
 * finishes; errors in loading or saving propagate as exceptions.
 */
using System;
using System.IO;
using Obvolio;
using Obvolio.Core;
using Obvolio.Utils;
using Obvolio.Wiring;
using Topten.GuiKit;
using Topten.JsonKit;

namespace ControlsExample
{
    /// <summary>
    /// Lays out a panel of the controls with sample values, draws it into a PNG (first
    /// argument, default controls.png), then drags the knob up 30 points and prints its value
    /// before and after.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Output path comes from the first argument, else controls.png in the working
            // directory.
            string output = args.Length > 0 ? args[0] : "controls.png";

            // The gain curve the sliders and level meters use
            var curve = Json.ParseFile<ControlCurve>(Path.Combine(AppContext.BaseDirectory, "Classic.obvolioControlCurve"));
            // The same curve instance is shared by level meters and gain sliders.
            LevelMeter.ControlCurve = curve;
            Obvolio.Slider.DefaultGainCurve = curve;

            // Declared here because it is assigned inside the Row call in the initializer below
            // and is needed later for the drag.
            Knob knob;
            var peaks = new DemoPeaks();
            var activity = new MidiActivityIndicator { Width = 14, Height = 14, DisplayPeriodSeconds = 10 };
            activity.SetActivity(MidiActivityLevel.Data);

            var channels = new MidiChannelBar { MultiSelect = true };
            // 0x0005 sets bits 0 and 2, so two channels start selected, which MultiSelect permits.
            channels.ChannelMask = 0x0005;

            var keyboard = new OnscreenKeyboard { KeyMin = 36, KeyMax = 84, Height = 70 };
            keyboard.KeyRanges.Add(new OnscreenKeyboard.KeyRange { Min = 48, Max = 72, Title = "Piano", Color = BasicColor.Blue });
            // Called after the range is added so the keyboard picks up the Piano range.
            keyboard.UpdateKeyRanges();
            // Note 60 lies inside both the shown keys, 36 to 84, and the Piano range, 48 to 72.
            keyboard.SetNoteHot(60, true);

            var tabs = new TabBar();
            tabs.SubViews.Add(new TabBar.Button("Mixer", new View()));
            tabs.SubViews.Add(new TabBar.Button("Routing", new View()));
            tabs.SubViews.Add(new TabBar.Button("Notes", new View()));

            var timeline = new TimelineView { Height = 80, Timescale = new DemoTimeScale(), ContentRenderer = new DemoRenderer() };

            var wiring = new WiringView { Height = 220, Site = new DemoWiringSite() };
            // Synth gets an empty input array rather than null because InputPortCount reads its
            // Length.
            var synth = new DemoComponent("Synth", new string[0], new[] { "Out L", "Out R" }) { Position = new Vector(120, 60) };
            var reverb = new DemoComponent("Reverb", new[] { "In L", "In R" }, new[] { "Out L", "Out R" }) { Position = new Vector(380, 70) };
            wiring.AddComponent(synth);
            wiring.AddComponent(reverb);
            // Port names and kind must match those given to DemoComponent; DemoWiringSite accepts
            // only equal kinds.
            wiring.AddWire(new Wire(synth, "Out L", reverb, "In L", "audio"));

            var table = new DemoTable { Height = 150 };
            table.TipPanel.Text = "Double-click a song to open it.";

            var combined = new CombinedSlider { Height = 26, Provider = peaks, Value = 0.5 };
            var gain = new Obvolio.Slider { Kind = SliderKind.Gain, Value = 1.0 };

            var root = new LinearLayout(Orientation.Vertical)
            {
                Padding = new EdgeInsets(10),
                Spacing = 8,
                Background = new Color(30, 31, 36),
                InitSubViews = new View[]
                {
                    new TitleLabel("Obvolio controls"),
                    Row(
                        knob = new Knob { Title = "Pan:", Value = 0.25 },
                        new DbKnob { Value = 0.5 },
                        activity,
                        new BeatIndicator { Provider = new DemoBeats() },
                        new KeyRangeIndicator { Width = 120, Height = 14, KeyRangeMin = 48, KeyRangeMax = 72 },
                        new RunModeButton { RunMode = RunMode.RunningAPi, Width = 60 },
                        new SoloModeButton { SoloState = SoloState.Solo, Width = 60 },
                        new ToolbarTextButton("Play"),
                        new Button("Stop")),
                    Row(new TextView("Gain") { Width = 60 }, gain),
                    Row(new TextView("Meter") { Width = 60 }, combined),
                    Row(
                        new DbField { Value = 0.5 },
                        new PercentageField { Value = 0.75 },
                        new NoteField { Value = 60 },
                        new ProgramNumberField { Value = 5 },
                        new TransportPositionField { Value = TransportPosition.FromMusical(4, 1) },
                        new CCNumberField { ControllerKind = ControllerKind.CCCoarse, Value = 7 }),
                    Row(new IntervalField { Value = 7, Width = 200 }, new ChannelCombo(), new BasicColorCombo()),
                    channels,
                    keyboard,
                    tabs,
                    table,
                    timeline,
                    wiring,
                },
            };

            var host = new ViewHost(root, 760, 850);
            // Selects the second tab, Routing, and ticks the host's animation 30 times before
            // layout and capture.
            tabs.SelectedTabIndex = 1;
            for (int i = 0; i < 30; i++)
                host.TickAnimation();
            host.Layout();
            // Arranged after Layout, and before the PNG is saved so the picture shows the arranged
            // components.
            wiring.AutoArrange(false);
            host.SavePng(output);
            Console.WriteLine($"Wrote {output}");

            // One drag on the knob: press on it, move 30 points up, release
            var centre = knob.ConvertCoordsTo(root, knob.VisibleBounds.Center);
            Console.WriteLine($"Knob value before drag: {knob.Value:0.00}");
            // Screen y grows downward, so subtracting 30 moves the pointer up; the start point was
            // converted into root's coordinates.
            host.Drag(centre, new Vector(centre.X, centre.Y - 30));
            Console.WriteLine($"Knob value after drag:  {knob.Value:0.00}");
            return 0;
        }

        /// <summary>
        /// Wraps views in a horizontal layout spaced 8 apart whose height fits its tallest content.
        /// </summary>
        static View Row(params View[] views)
        {
            return new LinearLayout(Orientation.Horizontal)
            {
                Spacing = 8,
                Height = AutoSize.WrapContent,
                InitSubViews = views,
            };
        }
    }
}
