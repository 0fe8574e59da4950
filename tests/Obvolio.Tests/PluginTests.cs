using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obvolio.Racks;
using Xunit;

namespace Obvolio.Tests
{
    // Hosting (stand-in) plugins in a song on the running application
    public class PluginTests
    {
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvolio-plugins-" + Guid.NewGuid().ToString("N"));

        public PluginTests()
        {
            ObvolioApp.Instance = TestApp.App;
        }

        static Obvolio.Core.PluginParameter Cutoff(Plugin plugin) => plugin.PluginHost.Parameters.Single(x => x.Name == "Cutoff");

        [Fact]
        public void PluginFoundByIdKeepsItsProgramAndParametersAcrossSaveRunModeAndIsReplaced()
        {
            var app = TestApp.App;
            var seen = new List<string>();
            TestApp.Run(() =>
            {
                var oldFolders = app.PluginDatabase.Folders;
                try
                {
                    Directory.CreateDirectory(Folder);
                    File.WriteAllText(Path.Combine(Folder, "Synth.dll"), "stand-in plugin");
                    File.WriteAllText(Path.Combine(Folder, "Delay.dll"), "stand-in plugin");
                    app.PluginDatabase.Folders = new List<string> { Folder };
                    app.PluginDatabase.Load(false);
                    var synth = app.PluginDatabase.Everything.Single(x => x.Name == "Synth");

                    // Saved where it no longer is: found again through the database by its id
                    var song = new Song();
                    song.Objects.Add(new Plugin { Name = "Synth", PluginId = synth.Id, PluginPath = Path.Combine(Folder, "Moved", "Synth.dll") });
                    var file = Path.Combine(Folder, "Song.obvolioSong");
                    song.Save(file, true);
                    app.OpenSong(file, null);
                    var plugin = app.Song.Objects.OfType<Plugin>().Single();
                    seen.Add(plugin.PluginPath);

                    plugin.SelectedProgram = 3;
                    plugin.NextPreset(-1);
                    Cutoff(plugin).Value = 0.25;
                    app.Song.Save(file, true);
                    app.CloseSong();

                    app.OpenSong(file, null);
                    plugin = app.Song.Objects.OfType<Plugin>().Single();
                    seen.Add(plugin.PluginHost.SelectedProgramName + " " + Cutoff(plugin).Value);
                    plugin.RunMode = RunMode.Disabled;
                    seen.Add((plugin.PluginHost == null).ToString());
                    plugin.RunMode = RunMode.Running;
                    seen.Add(plugin.PluginHost.SelectedProgramName + " " + Cutoff(plugin).Value);

                    plugin.ReplacePlugin(Path.Combine(Folder, "Delay.dll"));
                    seen.Add(plugin.PluginHost.PluginName + " " + app.Environment.VariableResolver.Resolve("$(FirstPluginName): $(FirstPluginProgramName)"));
                }
                finally
                {
                    app.CloseSong();
                    app.PluginDatabase.Folders = oldFolders;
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
                player.Play();
                seen.Add(player.SelectedFileName + " " + player.TransportState);
            });
            try
            {
                System.Threading.Thread.Sleep(100);
                TestApp.Run(() =>
                {
                    seen.Add((player.ConnectedFile.FilePlayer.Transport.TimeInfo.nativePosition > 0).ToString());
                    player.StopPlay();
                    seen.Add(player.TransportState.ToString());

                    var media = player.SelectedFile;
                    media.SetPlayRange(1000, 5000);
                    media.SavePlayRange("Verse");
                    media.SetPlayRange(6000, 9000);
                    media.SavePlayRange("Chorus");
                    seen.Add(player.SelectedPresetName);
                    player.NextPlayRange(1);        // past the last range: the whole file
                    player.NextPlayRange(1);
                    seen.Add(player.SelectedPresetName + " " + media.StartPosition + "-" + media.EndPosition);

                    player.NextFile(1);
                    seen.Add(player.SelectedFile.Type + " " + app.Environment.VariableResolver.Resolve("$(FirstMediaFileTitle)"));
                });
            }
            finally
            {
                TestApp.Run(() => app.CloseSong());
            }
            Assert.Equal(new[] { "Backing Playing", "True", "Stopped", "1: Backing (Chorus)", "1: Backing (Verse) 1000-5000", "Midi Drums" }, seen);
        }
    }
}
