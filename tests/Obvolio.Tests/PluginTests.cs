/*
 * Tests for plugins and media players hosted in songs on the shared TestApp.App. Each test builds
 * a Song, saves it to a file and reopens it with app.OpenSong, so what it checks has passed
 * through save and load. The work runs inside TestApp.Run, observations go into a list, and the
 * list is asserted as an ordered sequence after Run returns. Tests that change shared state, such
 * as the plugin database folders or Plugin.LocatePlugin, restore it in finally blocks. The songs
 * and closing them also happen inside Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obvolio.Racks;
using Xunit;

namespace Obvolio.Tests
{
    // Hosting (stand-in) plugins and media players in a song on the running application
    public class PluginTests
    {
        /// <summary>
        /// Static, so every test in this class shares one folder created under the temp path. Each
        /// test uses its own song and module file names inside it.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvolio-plugins-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit creates a new instance for each test, so this points ObvolioApp.Instance at the
        /// shared app before every test.
        /// </summary>
        public PluginTests()
        {
            ObvolioApp.Instance = TestApp.App;
        }

        /// <summary>
        /// Single throws unless the hosted plugin exposes exactly one parameter named "Cutoff".
        /// </summary>
        static Obvolio.Core.PluginParameter Cutoff(Plugin plugin) => plugin.PluginHost.Parameters.Single(x => x.Name == "Cutoff");

        // As a binding or the parameter editor sets it
        static void SetCutoff(Plugin plugin, double value)
        {
            // FireChange after the assignment notifies change listeners, which a plain Value
            // assignment does not. The morph test uses this so each morph end records the value.
            Cutoff(plugin).Value = value;
            Cutoff(plugin).FireChange();
        }

        [Fact]
        public void PluginFoundByIdKeepsItsProgramAndParametersAcrossSaveRunModeAndIsReplaced()
        {
            var app = TestApp.App;
            var seen = new List<string>();
            TestApp.Run(() =>
            {
                var oldFolders = app.PluginDatabase.Folders;
                var oldLocate = Plugin.LocatePlugin;
                // LocatePlugin is static, so it is pointed at this app's database here and put
                // back in finally.
                Plugin.LocatePlugin = app.PluginDatabase.FindById;   // another test's app may have set it
                try
                {
                    Directory.CreateDirectory(Folder);
                    File.WriteAllText(Path.Combine(Folder, "Synth.dll"), "stand-in plugin");
                    File.WriteAllText(Path.Combine(Folder, "Delay.dll"), "stand-in plugin");
                    app.PluginDatabase.Folders = new List<string> { Folder };
                    // Loading scans Folder, so Everything holds the Synth and Delay entries used
                    // below.
                    app.PluginDatabase.Load(false);
                    var synth = app.PluginDatabase.Everything.Single(x => x.Name == "Synth");

                    // Saved where it no longer is: found again through the database by its id
                    var song = new Song();
                    // The saved path points at a Moved subfolder that does not exist. Only
                    // PluginId lets the lookup find the module, and the first expected entry is
                    // the real path in Folder.
                    song.Objects.Add(new Plugin { Name = "Synth", PluginId = synth.Id, PluginPath = Path.Combine(Folder, "Moved", "Synth.dll") });
                    var file = Path.Combine(Folder, "Song.obvolioSong");
                    song.Save(file, true);
                    app.OpenSong(file, null);
                    // The plugin comes from the reopened song, so it is a new object built from
                    // the saved file.
                    var plugin = app.Song.Objects.OfType<Plugin>().Single();
                    seen.Add(plugin.PluginPath);

                    plugin.SelectedProgram = 3;
                    plugin.NextPreset(-1);
                    Cutoff(plugin).Value = 0.25;
                    // Saved again after changing the program and cutoff, so reopening proves that
                    // both persist.
                    app.Song.Save(file, true);
                    app.CloseSong();

                    app.OpenSong(file, null);
                    plugin = app.Song.Objects.OfType<Plugin>().Single();
                    seen.Add(plugin.PluginHost.SelectedProgramName + " " + Cutoff(plugin).Value);
                    // Disabling is expected to drop the host, so "True" is recorded. Running
                    // rebuilds the host, and it must come back with the same program and cutoff,
                    // so that state has to be kept outside the host.
                    plugin.RunMode = RunMode.Disabled;
                    seen.Add((plugin.PluginHost == null).ToString());
                    plugin.RunMode = RunMode.Running;
                    seen.Add(plugin.PluginHost.SelectedProgramName + " " + Cutoff(plugin).Value);

                    plugin.ReplacePlugin(Path.Combine(Folder, "Delay.dll"));
                    // The expected line joins the new host's name with the resolved variables,
                    // showing that the resolver sees the replacement plugin.
                    seen.Add(plugin.PluginHost.PluginName + " " + app.Environment.VariableResolver.Resolve("$(FirstPluginName): $(FirstPluginProgramName)"));
                }
                finally
                {
                    app.CloseSong();
                    // Restoring the folders and reloading leaves the shared database as other
                    // tests expect it.
                    app.PluginDatabase.Folders = oldFolders;
                    app.PluginDatabase.Load(false);
                    Plugin.LocatePlugin = oldLocate;
                }
            });

            Assert.Equal(new[]
            {
                Path.Combine(Folder, "Synth.dll"),
                "Program 3 0.25",
                "True",
                "Program 3 0.25",
                "Delay Delay 1: Program 1",
            }, seen);
        }

        [Fact]
        public void MediaPlayerPlaysItsFilesAndStepsThroughFilesAndPlayRanges()
        {
            var app = TestApp.App;
            var seen = new List<string>();
            // Kept outside the lambda so the later Run blocks can reach the reopened player.
            MediaPlayer player = null;
            TestApp.Run(() =>
            {
                Directory.CreateDirectory(Folder);
                var wav = Path.Combine(Folder, "Backing.wav");
                var mid = Path.Combine(Folder, "Drums.mid");
                File.WriteAllText(wav, "stand-in audio");
                File.WriteAllText(mid, "stand-in midi");
                var song = new Song();
                var p = new MediaPlayer { Name = "Player" };
                p.CreateDefaultPorts();
                song.Objects.Add(p);
                p.AddFiles(new[] { new MediaFile { Name = "Backing", FileName = wav }, new MediaFile { Name = "Drums", FileName = mid } });
                p.SelectedFileIndex = 0;
                var file = Path.Combine(Folder, "Media.obvolioSong");
                song.Save(file, true);
                app.OpenSong(file, null);
                player = app.Song.Objects.OfType<MediaPlayer>().Single();
                // Master sync makes $(MasterMediaFileTitle) resolve to this player's file, so
                // "Backing Playing" is expected.
                player.SyncMode = SyncMode.Master;
                player.Play();
                seen.Add(player.SelectedFileName + " " + player.TransportState + " " + app.Environment.VariableResolver.Resolve("$(MasterMediaFileTitle) $(TransportState)"));
            });
            try
            {
                // Sleeping outside TestApp.Run lets 100 ms pass before the position is read, and
                // that position is expected to be above zero.
                System.Threading.Thread.Sleep(100);
                TestApp.Run(() =>
                {
                    seen.Add((player.ConnectedFile.FilePlayer.Transport.TimeInfo.nativePosition > 0).ToString());
                    player.StopPlay();
                    seen.Add(player.TransportState.ToString());

                    var media = player.SelectedFile;
                    // Two saved ranges: Verse spans 1000 to 5000 and Chorus spans 6000 to 9000.
                    // The preset name then shows the last one saved, "1: Backing (Chorus)".
                    media.SetPlayRange(1000, 5000);
                    media.SavePlayRange("Verse");
                    media.SetPlayRange(6000, 9000);
                    media.SavePlayRange("Chorus");
                    seen.Add(player.SelectedPresetName);
                    player.NextPlayRange(1);        // past the last range: the whole file
                    // From Chorus, the first step leaves the whole file. The second wraps to
                    // Verse, whose 1000-5000 range becomes the file's start and end.
                    player.NextPlayRange(1);
                    seen.Add(player.SelectedPresetName + " " + media.StartPosition + "-" + media.EndPosition);

                    // Steps to Drums.mid, which reports its type as Midi and becomes
                    // $(FirstMediaFileTitle).
                    player.NextFile(1);
                    seen.Add(player.SelectedFile.Type + " " + app.Environment.VariableResolver.Resolve("$(FirstMediaFileTitle)"));
                });
            }
            finally
            {
                // Closing runs in finally through TestApp.Run, so the song closes even when a step
                // above fails.
                TestApp.Run(() => app.CloseSong());
            }
            Assert.Equal(new[] { "Backing Playing Backing Playing", "True", "Stopped", "1: Backing (Chorus)", "1: Backing (Verse) 1000-5000", "Midi Drums" }, seen);
        }

        [Fact]
        public void AMidiFileAddedToAMediaPlayerPlaysToItsDefaultPort()
        {
            var app = TestApp.App;
            var received = new List<(int, int)>();
            MediaPlayer player = null;
            IObjectWithMidiMonitor port = null;
            string portName = null;
            TestApp.Run(() =>
            {
                Directory.CreateDirectory(Folder);
                var mid = Path.Combine(Folder, "Bass.mid");
                // Written as raw bytes so the player loads a real MIDI file. The event pairs
                // asserted at the end are what playing it must produce.
                File.WriteAllBytes(mid, new byte[]
                {
                    0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 6, 0, 0, 0, 1, 0x01, 0xE0,               // one track, 480 ticks a beat
                    0x4D, 0x54, 0x72, 0x6B, 0, 0, 0, 12, 0, 0x90, 40, 100, 0x10, 0x80, 40, 0, 0, 0xFF, 0x2F, 0,
                });
                var song = new Song();
                var p = new MediaPlayer { Name = "Player" };
                p.CreateDefaultPorts();
                song.Objects.Add(p);
                // CreateFiles builds the entries from the path. The single file is expected to get
                // a port assignment named "MIDI Out".
                p.AddFiles(MediaPlayer.CreateFiles(p, p.Files, new[] { mid }).ToList());
                p.SelectedFileIndex = 0;
                var file = Path.Combine(Folder, "MidiMedia.obvolioSong");
                song.Save(file, true);
                app.OpenSong(file, null);
                player = app.Song.Objects.OfType<MediaPlayer>().Single();
                portName = player.Files.Single().MidiPortAssignments.Single().PortName;
                port = player.MidiPorts.Single();
                // Records the first two bytes of each event that passes the port's default probe
                // point.
                port.StartMonitoring(port.DefaultProbePoint, e => received.Add((e.b1, e.b2)));
                player.Play();
            });
            try
            {
                System.Threading.Thread.Sleep(100);
                TestApp.Run(() => { var ti = player.ConnectedFile.FilePlayer.Transport.TimeInfo; });     // the stand-in plays as its position is read
            }
            finally
            {
                TestApp.Run(() =>
                {
                    // Monitoring is stopped before the song closes, so the callback no longer adds
                    // to received.
                    port.StopMonitoring(port.DefaultProbePoint);
                    app.CloseSong();
                });
            }
            // Checked after the Run blocks, so failures are reported outside the app's run.
            Assert.Equal("MIDI Out", portName);
            Assert.Equal(new[] { (0x90, 40), (0x80, 40) }, received);
        }

        [Fact]
        public void ABankFileReplacesAPluginWithThePluginItWasSavedFrom()
        {
            var app = TestApp.App;
            var seen = new List<string>();
            TestApp.Run(() =>
            {
                var oldFolders = app.PluginDatabase.Folders;
                try
                {
                    Directory.CreateDirectory(Folder);
                    File.WriteAllText(Path.Combine(Folder, "Organ.dll"), "stand-in plugin");
                    File.WriteAllText(Path.Combine(Folder, "Flanger.dll"), "stand-in plugin");
                    app.PluginDatabase.Folders = new List<string> { Folder };
                    app.PluginDatabase.Load(false);

                    var song = new Song();
                    song.Objects.Add(new Plugin { Name = "Organ", PluginPath = Path.Combine(Folder, "Organ.dll") });
                    song.Objects.Add(new Plugin { Name = "Flanger", PluginPath = Path.Combine(Folder, "Flanger.dll") });
                    var file = Path.Combine(Folder, "Bank.obvolioSong");
                    song.Save(file, true);
                    app.OpenSong(file, null);
                    var organ = app.Song.Objects.OfType<Plugin>().Single(x => x.Name == "Organ");
                    organ.SelectedProgram = 2;
                    // Program 2 is named "Drawbars" and has cutoff 0.75 before the bank is
                    // written.
                    organ.PluginHost.SetPresetName("Drawbars", true);
                    Cutoff(organ).Value = 0.75;
                    var bank = Path.Combine(Folder, "Organ.fxb");
                    organ.PluginHost.SaveBank(bank);

                    var flanger = app.Song.Objects.OfType<Plugin>().Single(x => x.Name == "Flanger");
                    // Replacing from a bank file is expected to load Organ while the object keeps
                    // the name Flanger. The bank's program names come along, so program 2 reads
                    // "Drawbars".
                    flanger.ReplacePlugin(bank);
                    seen.Add(flanger.Name + " " + flanger.PluginHost.PluginName + " " + flanger.PluginHost.GetProgramName(2));
                    // Selecting program 2 is expected to restore the 0.75 cutoff, so parameter
                    // values travel with the bank.
                    flanger.SelectedProgram = 2;
                    seen.Add(Cutoff(flanger).Value.ToString());
                }
                finally
                {
                    app.CloseSong();
                    app.PluginDatabase.Folders = oldFolders;
                    app.PluginDatabase.Load(false);
                }
            });

            Assert.Equal(new[] { "Organ 2 Organ Drawbars", "0.75" }, seen);
        }

        [Fact]
        public void MorphPositionBlendsTheParameterValuesSetAtEachEnd()
        {
            var app = TestApp.App;
            var values = new List<double>();
            TestApp.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    var song = new Song();
                    song.Objects.Add(new Plugin { Name = "Pad", PluginPath = Path.Combine(Folder, "Pad.dll") });
                    // The module file is written before Save and OpenSong, and those are what load
                    // it.
                    File.WriteAllText(Path.Combine(Folder, "Pad.dll"), "stand-in plugin");
                    var file = Path.Combine(Folder, "Morph.obvolioSong");
                    song.Save(file, true);
                    app.OpenSong(file, null);
                    var pad = app.Song.Objects.OfType<Plugin>().Single();
                    // Each end gets its own value: 0.2 at position 0 and 0.6 at position 1.
                    pad.MorphMode = true;
                    pad.MorphPosition = 0;
                    SetCutoff(pad, 0.2);
                    pad.MorphPosition = 1;
                    SetCutoff(pad, 0.6);
                    // At 0.25 the blend is 0.2 + 0.25 × (0.6 − 0.2) = 0.3.
                    pad.MorphPosition = 0.25f;
                    values.Add(Cutoff(pad).Value);
                    // After swapping, the ends hold 0.6 and 0.2, so at 0.25 the blend is 0.6 +
                    // 0.25 × (0.2 − 0.6) = 0.5.
                    pad.SwapMorph();
                    values.Add(Cutoff(pad).Value);
                }
                finally
                {
                    app.CloseSong();
                }
            });

            // Compared to 6 decimal places because the morph position is a float.
            Assert.Equal(0.3, values[0], 6);
            Assert.Equal(0.5, values[1], 6);
        }

        [Fact]
        public void ABankWithoutMorphSetsAndTheSuspendControlLeaveThePluginUsable()
        {
            var app = TestApp.App;
            var seen = new List<string>();
            TestApp.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(Folder);
                    var song = new Song();
                    song.Objects.Add(new Plugin { Name = "Lead", PluginPath = Path.Combine(Folder, "Lead.dll") });
                    File.WriteAllText(Path.Combine(Folder, "Lead.dll"), "stand-in plugin");
                    var file = Path.Combine(Folder, "Lead.obvolioSong");
                    song.Save(file, true);
                    app.OpenSong(file, null);
                    var lead = app.Song.Objects.OfType<Plugin>().Single();
                    var bank = lead.CaptureBankState();
                    bank.MorphSets = null;      // as in a bank file saved without morph sets
                    // Restoring a bank whose MorphSets is null is expected not to throw and to
                    // leave MorphMode false.
                    lead.RestoreBankState(bank);
                    seen.Add(lead.MorphMode.ToString());

                    // The test expects this call, with id -1 and value 1, to put the plugin into
                    // RunMode.Suspended.
                    new PluginMidiFilterAutomationTarget(lead).OnAutomationEventById(-1, 1);
                    seen.Add(lead.RunMode == RunMode.Suspended ? "Suspended" : "Running");
                }
                finally
                {
                    app.CloseSong();
                }
            });

            Assert.Equal(new[] { "False", "Suspended" }, seen);
        }
    }
}
