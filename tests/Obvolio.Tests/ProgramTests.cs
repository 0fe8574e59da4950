using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Topten.GuiKit;
using Xunit;

namespace Obvolio.Tests
{
    // The program as a user runs it: Main on a temporary HOME with the web remote enabled, a song file
    // given, stopped the way Ctrl-C stops it.
    public class ProgramTests
    {
        [Fact]
        public void ProgramServesTheWebRemoteOpensTheSongAndStopsCleanly()
        {
            var home = Path.Combine(Path.GetTempPath(), "obvolio-home-" + Guid.NewGuid().ToString("N"));
            var oldHome = System.Environment.GetEnvironmentVariable("HOME");
            var oldConfig = System.Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            System.Environment.SetEnvironmentVariable("HOME", home);
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            try
            {
                var settingsFolder = Path.Combine(home, ".config", Edition.CompanyName, "Obvolio 4.0 (x64)");
                Directory.CreateDirectory(settingsFolder);
                var port = FreePort();
                File.WriteAllText(Path.Combine(settingsFolder, "settings.json"),
                    "{\"application\":{\"networkServer\":{\"enabled\":true,\"prefixes\":[\"http://127.0.0.1:" + port + "/\"]}}}");
                var songFile = Path.Combine(home, "Opening Song.obvolioSong");
                File.WriteAllText(songFile, "{\"objects\":[{\"kind\":\"InputPortProvider\",\"name\":\"InputPort\",\"uniqueId\":1}," +
                    "{\"kind\":\"OutputPortProvider\",\"name\":\"OutputPort\",\"uniqueId\":2}]}");

                int exitCode = -1;
                var thread = new Thread(() => exitCode = Program.Main(new[] { songFile }));
                thread.Start();

                using (var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port) })
                {
                    var engine = Get(http, "/api/engine/");
                    Assert.Contains("\"isStarted\": true", engine);
                    Assert.Contains("\"productName\": \"Obvolio\"", Get(http, "/api/application/"));
                    Assert.Contains("\"name\": \"Opening Song\"", Get(http, "/api/song/"));
                }

                Application.Quit();
                Assert.True(thread.Join(TimeSpan.FromSeconds(30)));
                Assert.Equal(0, exitCode);
                var log = File.ReadAllText(Path.Combine(settingsFolder, "log.txt"));
                Assert.Contains("Application closed", log);
                Assert.True(File.Exists(Path.Combine(settingsFolder, "Background Rack.obvolioRack")));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("HOME", oldHome);
                System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            }
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The program starts asynchronously: retry until its web remote answers (bounded)
        static string Get(HttpClient http, string url)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    var response = http.GetAsync(url).Result;
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsStringAsync().Result;
                }
                catch (AggregateException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
                catch (HttpRequestException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
