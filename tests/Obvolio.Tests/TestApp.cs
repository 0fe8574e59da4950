using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Topten.GuiKit;

namespace Obvolio.Tests
{
    // The application as Program starts it, once per test run: on the GuiKit run loop on a thread of
    // its own, with a temporary HOME (settings folder) and the web remote on a free 127.0.0.1 port.
    // Test classes using it set ObvolioApp.Instance = TestApp.App in their constructor and run
    // application code on the loop with TestApp.Run.
    public static class TestApp
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "obvolio-home-" + Guid.NewGuid().ToString("N"));
        public static readonly int Port = FreePort();
        static readonly Lazy<ObvolioApp> _app = new Lazy<ObvolioApp>(Start);
        public static ObvolioApp App => _app.Value;

        static ObvolioApp Start()
        {
            UseHome(Home, Port);
            ObvolioApp app = null;
            Exception error = null;
            var started = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                Application.Post(() =>
                {
                    try { app = Program.Start(null); }
                    catch (Exception x) { error = x; }
                    started.Set();
                });
                Application.Run();
            }) { IsBackground = true };
            thread.Start();
            started.Wait();
            if (error != null)
                throw error;
            return app;
        }

        public static string BaseUrl => "http://127.0.0.1:" + Port;

        public static void Run(Action action) => Application.Invoke(action);

        public static T Run<T>(Func<T> func)
        {
            T result = default;
            Application.Invoke(() => result = func());
            return result;
        }

        // Points HOME at a folder and writes settings.json there enabling the web remote on the port
        public static string UseHome(string home, int port)
        {
            System.Environment.SetEnvironmentVariable("HOME", home);
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            var settingsFolder = Path.Combine(home, ".config", Edition.CompanyName, "Obvolio 4.0 (x64)");
            Directory.CreateDirectory(settingsFolder);
            File.WriteAllText(Path.Combine(settingsFolder, "settings.json"),
                "{\"application\":{\"networkServer\":{\"enabled\":true,\"prefixes\":[\"http://127.0.0.1:" + port + "/\"]}}}");
            return settingsFolder;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // A song file with just its input and output port objects
        public static string WriteSongFile(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, name + ".obvolioSong");
            File.WriteAllText(file, "{\"objects\":[{\"kind\":\"InputPortProvider\",\"name\":\"InputPort\",\"uniqueId\":1}," +
                "{\"kind\":\"OutputPortProvider\",\"name\":\"OutputPort\",\"uniqueId\":2}]}");
            return file;
        }
    }
}
