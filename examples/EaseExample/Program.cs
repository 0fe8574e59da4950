using System;
using System.IO;
using System.Threading;
using Ease;

namespace EaseExample
{
    /// <summary>
    /// Serves the www folder and one route on 127.0.0.1 with Ease.
    /// Arguments: [port, default 8080] [seconds to run, default until Ctrl-C]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            int seconds = args.Length > 1 ? int.Parse(args[1]) : -1;

            // Server.Start takes the calling thread's SynchronizationContext as its main thread;
            // the plain one runs posted work on the thread pool.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());

            var router = new Router();
            router.Get("/hello/:name", ctx => ctx.Send($"Hello {ctx.Parameters.Get<string>("name")}\n"));
            router.Mount("/", new FileSystemHandler(Path.Combine(AppContext.BaseDirectory, "www")));
            router.Use(Router.Handle404);
            router.Use(Router.HandleException);

            var server = new Server($"http://127.0.0.1:{port}/");
            server.ProcessRequest = router.ProcessRequest;
            server.Start();
            Console.WriteLine($"Serving http://127.0.0.1:{port}/ (Ctrl-C to stop)");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait(seconds < 0 ? Timeout.Infinite : seconds * 1000);

            server.Stop();
            Console.WriteLine("Stopped");
            return 0;
        }
    }
}
