using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace Obvolio.Tests
{
    // The program as a user runs it: a process of its own on an empty HOME with the web remote enabled,
    // a song file given on the command line, stopped by Ctrl-C (SIGINT).
    public class ProgramTests
    {
        [Fact]
        public void ProgramServesTheWebRemoteOpensTheSongAndStopsOnCtrlC()
        {
            var home = Path.Combine(Path.GetTempPath(), "obvolio-program-" + Guid.NewGuid().ToString("N"));
            var port = TestApp.FreePort();
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Obvolio.dll"));
            psi.ArgumentList.Add(TestApp.WriteSongFile(home, "Opening Song"));
            psi.Environment["HOME"] = home;
            psi.Environment.Remove("XDG_CONFIG_HOME");
            var oldHome = System.Environment.GetEnvironmentVariable("HOME");
            var settingsFolder = TestApp.UseHome(home, port);
            System.Environment.SetEnvironmentVariable("HOME", oldHome);

            using (var process = Process.Start(psi))
            {
                try
                {
                    using (var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port) })
                    {
                        Assert.Contains("\"isStarted\": true", Get(http, "/api/engine/"));
                        Assert.Contains("\"productName\": \"Obvolio\"", Get(http, "/api/application/"));
                        Assert.Contains("\"name\": \"Opening Song\"", Get(http, "/api/song/"));
                        Assert.Contains("<title>Obvolio Remote</title>", Get(http, "/"));
                    }
                    Process.Start("kill", new[] { "-INT", process.Id.ToString() }).WaitForExit();
                    Assert.True(process.WaitForExit(30000));
                }
                finally
                {
                    if (!process.HasExited)
                        process.Kill();
                }
                Assert.Equal(0, process.ExitCode);
            }
            var log = File.ReadAllText(Path.Combine(settingsFolder, "log.txt"));
            Assert.Contains("Application closed", log);
            Assert.True(File.Exists(Path.Combine(settingsFolder, "Background Rack.obvolioRack")));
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
                catch (Exception) when (i < 150)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
