using System;
using System.IO;
using System.Runtime.InteropServices;
using Obvolio.Core;
using Obvolio.Racks;
using Obvolio.SetLists;
using Topten.GuiKit;

namespace Obvolio
{
    /// <summary>
    /// The program's start: runs Obvolio headless on the UI run loop until Ctrl-C or SIGTERM.
    /// </summary>
    public static class Program
    {
        static Timer _transportTimer;
        static Timer _timeBasedTimer;

        public static int Main(string[] args)
        {
            ObvolioApp app = null;
            Application.Post(() =>
            {
                app = Start(args.Length > 0 ? args[0] : null);
                if (app == null)
                    Application.Quit();
            });

            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; Application.Quit(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; Application.Quit(); }))
                Application.Run();

            if (app != null)
                Shutdown(app);
            return 0;
        }

        /// <summary>
        /// Creates the application, gives it its host hooks, starts it and opens the file given.
        /// Returns null when another instance took over. Runs on the UI thread.
        /// </summary>
        public static ObvolioApp Start(string file)
        {
            var app = new ObvolioApp();
            ObvolioApp.Instance = app;
            app.ShowError = message =>
            {
                Log.WriteError("{0}", message);
                Console.Error.WriteLine(message);
            };
            app.ShowBindingUpgradeError = rack => app.ShowError(string.Format("The bindings of {0} need upgrading", rack.DisplayName));
            app.ShowLoadPopup = text => Console.WriteLine(text);
            app.PostCallback = () => Application.Post(app.CompletePostedCallbacks);
            Func<SwitchSongReason, SetListSong, string, bool> loadSong = (reason, song, state) => app.OpenSong(song.SongFile, state);
            app.PrepareSetList = setList =>
            {
                setList.LoadSong = loadSong;
                return true;
            };
            // A set list made by NewSetList isn't prepared: it gets LoadSong when it becomes current
            app.SetListChanged += oldSetList =>
            {
                if (app.SetList != null)
                    app.SetList.LoadSong = loadSong;
            };
            app.ShellServer.OnOpenDocument = document => Application.Post(() => Open(app, document));
            // No GUI: no commands, no preset lists, nothing to learn with
            app.ProvideCommandList = () => new object[0];
            Binding.InvokeGuiCommand = id => false;
            app.ProvideTempoPresets = () => null;
            app.ProvideTimeSignaturePresets = () => null;
            MidiRoute.LearnKeyRange = route => { };
            MidiRoute.LearnTranspose = route => { };

            if (!app.Init(null, null))
                return null;
            app.LoadSettings();
            // A first run has no driver or ports chosen yet
            app.Environment.CreateDefaults();
            app.Start(true, false);
            // The polled updates: transport finer than the ~100 ms tempo LED flash (the ~50 ms engine
            // tick), time based variables once a second (the profiler's interval they stand in for)
            _transportTimer = new Timer(0.05, app.UpdateTransportVariables, true);
            _timeBasedTimer = new Timer(1.0, app.Environment.UpdateTimeBasedVariables, true);
            if (file != null)
                Open(app, file);
            return app;
        }

        /// <summary>
        /// Opens a set list, an old rack or a song, by its extension.
        /// </summary>
        public static bool Open(ObvolioApp app, string file)
        {
            file = Path.GetFullPath(file);
            try
            {
                switch (Path.GetExtension(file).ToLowerInvariant())
                {
                    case ".obvoliosetlist":
                        return app.OpenSetList(file);
                    case ".obvoliorack":
                        return app.OpenRackAsNewSong(file);
                    default:
                        return app.OpenSong(file, null);
                }
            }
            catch (Exception x)
            {
                app.ShowError(string.Format(Translation.T("{0}\n\nFailed to open - {1}"), file, x.Message));
                return false;
            }
        }

        public static void Shutdown(ObvolioApp app)
        {
            _transportTimer.Dispose();
            _timeBasedTimer.Dispose();
            app.SaveSettings();
            app.Stop();
            app.Close();
        }
    }
}
