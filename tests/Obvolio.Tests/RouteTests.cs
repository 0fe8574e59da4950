/*
 * Tests build songs in memory, write them with Song.Save and read them back into a fresh Song
 * through SaveAndLoad, checking that routes and bindings keep their kind, values and owners.
 * Others check the route manager flagging a route whose target is gone, renames reaching routes
 * and their saved states, the plugin database's scan and its files, and SysexExpression parsing
 * and evaluation against scopes. All tests share one application of the class's own, created on
 * first use and set as ObvolioApp.Instance before each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obvolio.Core;
using Obvolio.Plugins;
using Obvolio.Racks;
using Topten.JsonKit;
using Xunit;

namespace Obvolio.Tests
{
    // Routes, the plugin database, sys-ex expressions and bindings, on an application
    // initialised over a temporary settings folder (engine stand-in, engine not started).
    public class RouteTests
    {
        /// <summary>
        /// One folder per run for the application's settings and the saved songs; the GUID keeps
        /// runs apart.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvolio-route-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Created once, when the class is first used, and shared by all its tests.
        /// </summary>
        static readonly ObvolioApp App = CreateApp();

        static ObvolioApp CreateApp()
        {
            // The global binding targets are built once per process, by the first application asked:
            // let that be TestApp's, which the other test classes bind through
            TestApp.Run(() => TestApp.App.GetBindingObjects().ToList());
            // A second application beside TestApp's, so the route manager and plugin database
            // these tests change are this one's.
            var app = new ObvolioApp();
            ObvolioApp.Instance = app;
            // Init, with null as its first argument and this folder as the settings folder, must
            // succeed before any test uses the application.
            Assert.True(app.Init(null, Folder));
            return app;
        }

        public RouteTests()
        {
            // Other test classes point the static at TestApp.App, so it is set back for each test.
            ObvolioApp.Instance = App;
        }

        /// <summary>
        /// The route takes its target's kind and name, so renaming or removing that object affects
        /// it; the source and target port names are fixed and not checked here.
        /// </summary>
        static MidiRoute MidiRouteTo(RoutableObject target) => new MidiRoute
        {
            SourcePort = "Main Keyboard",
            TargetKind = target.Kind,
            TargetName = target.Name,
            TargetPort = "Synth In",
        };

        /// <summary>
        /// A new GUID name per call keeps tests from sharing a file, and loading into a new Song
        /// leaves only what the JSON holds.
        /// </summary>
        static Song SaveAndLoad(Song song)
        {
            var file = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".obvoliosong");
            song.Save(file, true);
            var loaded = new Song();
            loaded.Load(file);
            return loaded;
        }

        [Fact]
        public void SongRoutesRoundTripThroughJsonByKind()
        {
            var song = new Song();
            var midi = MidiRouteTo(song.OutputPorts);
            midi.Transpose = 5;
            song.InputPorts.Routes.Add(midi);
            song.InputPorts.Routes.Add(new AudioRoute
            {
                SourcePort = "Audio In",
                TargetKind = song.OutputPorts.Kind,
                TargetName = song.OutputPorts.Name,
                TargetPort = "Main Speakers",
                GainLevel = 0.5f,
            });

            var loaded = SaveAndLoad(song);
            var routes = loaded.InputPorts.Routes;

            // The routes come back in order, each as the concrete type it was saved as.
            var m = Assert.IsType<MidiRoute>(routes[0]);
            Assert.Equal(("Main Keyboard", song.OutputPorts.Name, "Synth In", 5), (m.SourcePort, m.TargetName, m.TargetPort, m.Transpose));
            var a = Assert.IsType<AudioRoute>(routes[1]);
            Assert.Equal(("Audio In", "Main Speakers", 0.5f), (a.SourcePort, a.TargetPort, a.GainLevel));
            // Loading sets each route's Owner to the port object that lists it.
            Assert.Same(loaded.InputPorts, a.Owner);
        }

        [Fact]
        public void RouteToAMissingTargetIsFlaggedUntilTheTargetExists()
        {
            var song = new Song();
            var outputs = song.OutputPorts;
            var route = MidiRouteTo(outputs);
            song.InputPorts.Routes.Add(route);
            // The route still names the removed output object.
            song.Objects.Remove(outputs);

            // Registering makes the route manager evaluate the song's routes.
            App.RouteManager.Register(song);
            try
            {
                // The missing target shows both as a flag bit and as the Error state.
                Assert.NotEqual(RouteFlags.None, route.RouteFlags & RouteFlags.TargetObjectMissing);
                Assert.Equal(RouteState.Error, route.State);

                song.Objects.Add(outputs);
                // An update pair with nothing but a reason string makes the manager evaluate
                // again, which clears the flag.
                App.RouteManager.StartUpdate("target added");
                App.RouteManager.EndUpdate();

                Assert.Equal(RouteFlags.None, route.RouteFlags & RouteFlags.TargetObjectMissing);
            }
            finally
            {
                // Revoked even when an assert fails, so the shared application's route manager
                // drops the song.
                App.RouteManager.Revoke(song);
            }
        }

        [Fact]
        public void RenamingATargetRenamesTheRoutesAndSavedStatesToIt()
        {
            var song = new Song();
            var route = new AudioRoute
            {
                SourcePort = "Audio In",
                TargetKind = song.OutputPorts.Kind,
                TargetName = song.OutputPorts.Name,
                TargetPort = "Main Speakers",
            };
            song.InputPorts.Routes.Add(route);
            var states = ((IObjectWithState)route).StateManager;
            // Saves the route's current values under state 7, so the rename must also reach that
            // copy.
            states.SaveState(7);

            // Renaming through the song updates the route aimed at the old name, both its live
            // value and its saved state.
            song.RenameObject(song.OutputPorts, "Stage Outputs");

            Assert.Equal("Stage Outputs", route.TargetName);
            Assert.Equal("Stage Outputs", ((AudioRoute.SavedState)states.GetState(7)).TargetName);
        }

        [Fact]
        public void PluginDatabaseScansCachesAndLoadsWithoutAScan()
        {
            var plugins = Path.Combine(Folder, "Plugins");
            Directory.CreateDirectory(plugins);
            var pluginFile = Path.Combine(plugins, "Stand.vst3");
            File.WriteAllText(pluginFile, "stand-in plugin");

            var db = App.PluginDatabase;
            db.Folders = new List<string> { plugins };
            // With false the folders are scanned, and the result is written to plugins.cache.json
            // in the settings folder.
            db.Load(false);
            // StripShellId removes any shell id added to a path, so the entry can be matched to
            // the file.
            var found = db.Everything.Single(x => PluginUtils.StripShellId(x.Path) == pluginFile);
            Assert.True(File.Exists(Path.Combine(App.SettingsFolder, "plugins.cache.json")));
            // The database's own JSON includes its folder list.
            Assert.Contains(plugins, Json.Format(db));

            // User data maps the plugin's path to compatibility flags, here only
            // DisableGuiUpscaling.
            File.WriteAllText(Path.Combine(App.SettingsFolder, "plugins.user.json"), Json.Format(new PluginUserData
            {
                Flags = { [found.Path] = (uint)PluginCompatibilityFlags.DisableGuiUpscaling },
            }));

            // No folders: only the saved list can know the plugin
            var again = new PluginDatabase(App) { Folders = new List<string>() };
            // With true the list comes from the saved files, as no folders are set to scan.
            again.Load(true);
            Assert.Equal(found.Path, again.FindById(found.Id.ToLowerInvariant(), null).Path);
            // The flags come back from plugins.user.json.
            Assert.Equal((uint)PluginCompatibilityFlags.DisableGuiUpscaling, again.GetFlagsStatic(found.Path));
            Assert.Null(again.FindById("no such id", null));
        }

        [Fact]
        public void SysExExpressionJoinsLiteralsValueAndVariable()
        {
            var names = new NameScope();
            // value is 64 in the name scope; SongIndex comes from the global variable scope as the
            // string 3.
            names.Add("value", 64f);
            var globals = new GlobalScope();
            globals.VariableScope.Register("SongIndex", () => "3");
            var scope = new CompositeScope();
            scope.Add(names);
            scope.Add(globals);

            // Literals in x quotes yield their hex bytes and names yield their values, with the
            // comma, spaces and newline separating items: F0 43 10, then value 64, then SongIndex
            // as 3, then 0x7F, then F7.
            var bytes = new SysexExpression("x\"F0 43 10\" value, SongIndex 0x7F\nx\"F7\"").Eval(scope);

            Assert.Equal(new byte[] { 0xF0, 0x43, 0x10, 64, 3, 0x7F, 0xF7 }, bytes);
        }

        [Fact]
        public void MalformedSysExExpressionReportsItsError()
        {
            // Parsing fails at construction for a literal missing its closing quote or holding an
            // odd number of hex digits.
            Assert.Contains("closing quote", Assert.Throws<FormatException>(() => new SysexExpression("x\"F0 7E")).Message);
            Assert.Contains("Odd number", Assert.Throws<FormatException>(() => new SysexExpression("x\"F0 7\"")).Message);
            // An unknown name fails only on Eval, and the message names it.
            Assert.Contains("nope", Assert.Throws<InvalidOperationException>(() => new SysexExpression("nope").Eval(new NameScope())).Message);
            var names = new NameScope();
            names.Add("value", 300);
            // 300 doesn't fit in a byte, so Eval throws.
            Assert.Contains("byte", Assert.Throws<InvalidOperationException>(() => new SysexExpression("value").Eval(names)).Message);
        }

        [Fact]
        public void BindingFromAMidiControllerToARouteRoundTripsThroughJson()
        {
            var song = new Song();
            var route = MidiRouteTo(song.OutputPorts);
            route.Name = "Split";
            song.InputPorts.Routes.Add(route);
            var binding = new Binding();
            song.Bindings.InsertBinding(song.Bindings.DefaultGroup, 0, binding);
            // The source path names the song's input port provider, its MIDI source and the port.
            binding.SourceObject = $"InputPortProvider.{song.InputPorts.Name}.midiSource.Main Keyboard";
            binding.SourceMidiEventKind = MidiControllerEventKind.ControlChange;
            binding.SourceController = 7;
            binding.TargetObject = "route.Split";
            // Targets the route by its name Split and its transpose binding point.
            binding.TargetBindingPoint = "transpose";

            var loaded = SaveAndLoad(song);

            var b = loaded.Bindings.AllBindings.Single();
            Assert.Equal((binding.SourceObject, MidiControllerEventKind.ControlChange, 7), (b.SourceObject, b.SourceMidiEventKind, b.SourceController));
            Assert.Equal(("route.Split", "transpose"), (b.TargetObject, b.TargetBindingPoint));
            // Resolving looks up route.Split in the loaded song, so it must find the loaded route,
            // not the original.
            var target = b.ResolveTargetBindingPoint();
            Assert.Same(loaded.InputPorts.Routes.Single(), target.Object);
            // The point's id is the route's Transpose property id.
            Assert.Equal((long)MidiRoute.ID.Transpose, target.Id);
        }
    }
}
