using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Obvolio.Core;
using Obvolio.Racks;
using Xunit;

namespace Obvolio.Tests
{
    // MIDI routing of songs (routes into a stand-in plugin, key ranges, MIDI filters) on the running application
    public class RoutingTests
    {
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvolio-routing-" + Guid.NewGuid().ToString("N"));

        public RoutingTests()
        {
            ObvolioApp.Instance = TestApp.App;
        }

        // Saves a song with a plugin "Piano" (any file loads as a stand-in plugin) fed from the
        // onscreen keyboard by a split route, and opens it
        static MidiRoute OpenSplitSong()
        {
            Directory.CreateDirectory(Folder);
            var pluginFile = Path.Combine(Folder, "Piano.dll");
            File.WriteAllText(pluginFile, "stand-in plugin");
            var song = new Song();
            song.Objects.Add(new Plugin { Name = "Piano", PluginPath = pluginFile });
            song.InputPorts.Routes.Add(new MidiRoute
            {
                SourcePort = "Onscreen Keyboard",
                TargetKind = RoutableObjectKind.Plugin,
                TargetName = "Piano",
                TargetPort = "MIDI In",
                KeyRangeMin = 48,
                KeyRangeMax = 72,
                Transpose = 12,
                ShowKeyRange = true,
            });
            var file = Path.Combine(Folder, "Split.obvolioSong");
            song.Save(file, true);
            Assert.True(TestApp.App.OpenSong(file, null));
            return TestApp.App.Song.InputPorts.Routes.OfType<MidiRoute>().Single();
        }

        [Fact]
        public void MidiPlayedOnTheKeyboardReachesThePluginThroughTheSplitRoute()
        {
            var app = TestApp.App;
            var received = new List<(int, int)>();
            int program = -1;
            RouteState state = RouteState.Error;
            TestApp.Run(() =>
            {
                try
                {
                    var route = OpenSplitSong();
                    state = route.State;
                    var plugin = app.Song.Objects.OfType<Plugin>().Single();
                    var port = (IObjectWithMidiMonitor)plugin.MidiPorts.OfType<PluginMidiPortIn>().Single();
                    port.StartMonitoring(port.DefaultProbePoint, e => received.Add((e.b1, e.b2)));

                    var keyboard = app.Environment.OnscreenKeyboardDevice.Injector;
                    keyboard.Inject(MidiEvent.MakeNoteOn(0, 60, 100));
                    keyboard.Inject(MidiEvent.MakeNoteOn(0, 30, 100));     // below the split
                    keyboard.Inject(MidiEvent.MakeProgramChange(0, 5));
                    program = plugin.SelectedProgram;
                    port.StopMonitoring(port.DefaultProbePoint);
                }
                finally
                {
                    app.CloseSong();
                }
            });

            Assert.Equal(RouteState.Active, state);
            Assert.Equal(new[] { (0x90, 72), (0xC0, 5) }, received);
            Assert.Equal(5, program);
        }

        [Fact]
        public void KeyRangesOfTheSongAreServedAndChangesAreCoalesced()
        {
            var app = TestApp.App;
            var changes = new List<List<MidiRoute>>();
            Action<List<MidiRoute>> handler = x => changes.Add(x);
            MidiRoute route = null;
            TestApp.Run(() =>
            {
                route = OpenSplitSong();
                app.KeyRangesChanged += handler;
                route.KeyRangeMax = 70;
                route.Transpose = -12;
            });
            try
            {
                TestApp.Run(() => { });     // the posted notification
                Assert.Same(route, changes.Single().Single());

                using (var http = new HttpClient())
                {
                    var json = http.GetStringAsync(TestApp.BaseUrl + "/api/keyranges").Result;
                    Assert.Contains("\"min\":48,\"max\":70,\"transpose\":-12", System.Text.RegularExpressions.Regex.Replace(json, "\\s", ""));
                }
            }
            finally
            {
                TestApp.Run(() =>
                {
                    app.KeyRangesChanged -= handler;
                    app.CloseSong();
                });
            }
        }

        [Fact]
        public void EveryMidiFilterItemKindIsSavedAndLoadedWithTheRoute()
        {
            var kinds = Enum.GetValues(typeof(MidiFilterItemType)).Cast<MidiFilterItemType>().ToList();
            List<Type> loadedTypes = null;
            int transpose = 0;
            TestApp.Run(() =>
            {
                var song = new Song();
                var route = new MidiRoute { SourcePort = "Main Keyboard", TargetKind = song.OutputPorts.Kind, TargetName = song.OutputPorts.Name };
                song.InputPorts.Routes.Add(route);
                foreach (var kind in kinds)
                    route.MidiFilter.Items.Add((MidiFilterItem)Activator.CreateInstance(MidiFilterItem.TypeFromEnum(kind)));
                route.MidiFilter.Items.OfType<MidiFilterItemTranspose>().Single().Transpose = 7;

                Directory.CreateDirectory(Folder);
                var file = Path.Combine(Folder, "Filters.obvolioSong");
                song.Save(file, true);
                var loaded = new Song();
                loaded.Load(file);
                var items = loaded.InputPorts.Routes.OfType<MidiRoute>().Single().MidiFilter.Items;
                loadedTypes = items.Select(x => x.GetType()).ToList();
                transpose = items.OfType<MidiFilterItemTranspose>().Single().Transpose;
            });

            Assert.Equal(kinds.Select(MidiFilterItem.TypeFromEnum), loadedTypes);
            Assert.Equal(7, transpose);
        }
    }
}
