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
            var settingsFolder = UseHome(home, port);

            Run(home, TestApp.WriteSongFile(home, "Opening Song"), () =>
            {
                using (var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port), Timeout = TimeSpan.FromSeconds(10) })
                {
                    Assert.Contains("\"isStarted\": true", Get(http, "/api/engine/"));
                    Assert.Contains("\"productName\": \"Obvolio\"", Get(http, "/api/application/"));
                    Assert.Contains("\"name\": \"Opening Song\"", Get(http, "/api/song/"));
                    Assert.Contains("<title>Obvolio Remote</title>", Get(http, "/"));
                }
            }, "-INT");
            var log = File.ReadAllText(Path.Combine(settingsFolder, "log.txt"));
            Assert.Contains("Application closed", log);
            Assert.True(File.Exists(Path.Combine(settingsFolder, "Background Rack.obvolioRack")));
        }

        // A setting changed over the web remote is saved at exit (SIGTERM) and the next start, which
        // reads the saved settings.json, comes back with it
        [Fact]
        public void SettingsSavedAtExitComeBackOnTheNextStart()
        {
            var home = Path.Combine(Path.GetTempPath(), "obvolio-program-" + Guid.NewGuid().ToString("N"));
            var port = TestApp.FreePort();
            UseHome(home, port);
            const string secondsTotal = "{\"name\":\"global.countdownTimer.secondsTotal\"";
            using (var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port), Timeout = TimeSpan.FromSeconds(10) })
            {
                Run(home, null, () =>
                {
                    Get(http, "/api/engine/");
                    Assert.True(http.PostAsync("/api/bindings/invoke", Json(secondsTotal + ",\"value\":77}")).Result.IsSuccessStatusCode);
                });
                Run(home, null, () =>
                {
                    Get(http, "/api/engine/");
                    var reply = http.PostAsync("/api/bindings/query", Json(secondsTotal + "}")).Result.Content.ReadAsStringAsync().Result;
                    Assert.Contains("\"value\": 77", reply);
                });
            }
        }

        // A set list that can't be opened is reported and the program goes on serving
        [Fact]
        public void MissingSetListGivenAtStartIsReportedAndTheProgramGoesOn()
        {
            var home = Path.Combine(Path.GetTempPath(), "obvolio-program-" + Guid.NewGuid().ToString("N"));
            var port = TestApp.FreePort();
            UseHome(home, port);
            var errors = Run(home, Path.Combine(home, "Missing.obvolioSetList"), () =>
            {
                using (var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port), Timeout = TimeSpan.FromSeconds(10) })
                    Assert.Contains("\"isStarted\": true", Get(http, "/api/engine/"));
            });
            Assert.Contains("Missing.obvolioSetList\n\nFailed to open - Could not find file", errors);
        }

        // Writes settings.json enabling the web remote into home, leaving this process's HOME as it was
        static string UseHome(string home, int port)
        {
            var oldHome = System.Environment.GetEnvironmentVariable("HOME");
            var settingsFolder = TestApp.UseHome(home, port);
            System.Environment.SetEnvironmentVariable("HOME", oldHome);
            return settingsFolder;
        }

        // Returns once the program has logged its start: a connection that comes while the web remote's
        // listener is starting can leave it serving nothing, so none is made before
        static Process Start(string home, string file)
        {
            var log = Path.Combine(home, ".config", Edition.CompanyName, "Obvolio 4.0 (x64)", "log.txt");
            File.Delete(log);
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Obvolio.dll"));
            if (file != null)
                psi.ArgumentList.Add(file);
            psi.Environment["HOME"] = home;
            psi.Environment.Remove("XDG_CONFIG_HOME");
            var process = Process.Start(psi);
            for (int i = 0; i < 300 && !process.HasExited && !(File.Exists(log) && File.ReadAllText(log).Contains("Application started")); i++)
                Thread.Sleep(100);
            return process;
        }

        // Starts the program, runs the checks, stops it with the signal (SIGTERM unless given); it must
        // exit 0. Returns its stderr.
        static string Run(string home, string file, Action checks, string signal = "-TERM")
        {
            using (var process = Start(home, file))
            {
                var errors = process.StandardError.ReadToEndAsync();
                try
                {
                    checks();
                    Process.Start("kill", new[] { signal, process.Id.ToString() }).WaitForExit();
                    Assert.True(process.WaitForExit(30000));
                }
                finally
                {
                    if (!process.HasExited)
                        process.Kill();
                }
                Assert.Equal(0, process.ExitCode);
                return errors.Result;
            }
        }

        static StringContent Json(string json) => new StringContent(json, System.Text.Encoding.UTF8, "application/json");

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
