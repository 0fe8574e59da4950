/*
 * Starts real Ease servers on the loopback address and drives them with HttpClient and
 * ClientWebSocket. The tests cover routing, mounting, attribute binding, turning errors into
 * status codes, file serving, ETag caching and WebSockets. Host picks a free port, starts a server
 * on it and stops it on Dispose, so each test wraps it in using. WithErrorHandlers adds the 404
 * and exception handlers after the routes, so they only answer what the routes leave. One shared
 * client that does not follow redirects lets tests see 301 responses and their Location headers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ease;
using Xunit;

namespace Obvolio.Tests
{
    public class EaseTests
    {
        /// <summary>
        /// Redirects are not followed, so tests read the 3xx status and Location header themselves.
        /// </summary>
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        // An Ease server on 127.0.0.1 and a free port, started as NetworkServer starts it.
        sealed class Host : IDisposable
        {
            public readonly Server Server;
            public readonly string Url;

            public Host(Func<Server, HttpListenerContext, Task> process)
            {
                // Port 0 lets the OS pick a free port. The listener is stopped right away so the
                // server can bind that same port.
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}";
                l.Stop();
                // The listener prefix needs a trailing slash. Url is kept without one so tests can
                // append paths that start with "/".
                Server = new Server(Url + "/") { ProcessRequest = process };
                var old = SynchronizationContext.Current;
                // Start runs with a plain SynchronizationContext installed. The caller's context
                // is put back in finally even if Start throws.
                SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
                try { Server.Start(); }
                finally { SynchronizationContext.SetSynchronizationContext(old); }
            }

            /// <summary>
            /// Lets a Router serve every request the host gets.
            /// </summary>
            public Host(Router router) : this(router.ProcessRequest) { }

            public void Dispose() => Server.Stop();
        }

        static Router WithErrorHandlers(Router router)
        {
            // Added after all routes, so the 404 answer applies only when no route handled the
            // request, and exceptions thrown by routes become error responses.
            router.Use(Router.Handle404);
            router.Use(Router.HandleException);
            return router;
        }

        static async Task<(HttpStatusCode code, string body)> Send(HttpMethod method, string url)
        {
            // The response is disposed once its status and body have been read.
            using var r = await Http.SendAsync(new HttpRequestMessage(method, url));
            return (r.StatusCode, await r.Content.ReadAsStringAsync());
        }

        static Task<(HttpStatusCode code, string body)> Get(string url) => Send(HttpMethod.Get, url);

        [Fact]
        public async Task Router_DispatchesRoutes_ThenFallsTo404AndExceptionHandler()
        {
            var router = new Router();
            router.Get("/ok", ctx => ctx.Send("ok"));
            // A plain exception becomes 500 with its message in the body. An HttpException sets
            // its own code, 418 here.
            router.Get("/boom", ctx => throw new InvalidOperationException("it broke"));
            router.Get("/teapot", ctx => throw new HttpException(418, "teapot"));
            using var host = new Host(WithErrorHandlers(router));

            Assert.Equal((HttpStatusCode.OK, "ok"), await Get(host.Url + "/ok"));
            Assert.Equal(HttpStatusCode.NotFound, (await Get(host.Url + "/nothing")).code);
            var boom = await Get(host.Url + "/boom");
            Assert.Equal(HttpStatusCode.InternalServerError, boom.code);
            Assert.Contains("it broke", boom.body);
            Assert.Equal((HttpStatusCode)418, (await Get(host.Url + "/teapot")).code);
        }

        [Fact]
        public async Task Server_TurnsThrownHttpExceptionsIntoStatusCodes()
        {
            // There is no router here, so the server itself turns exceptions into status codes.
            using var host = new Host((s, ctx) => ctx.Request.Url.LocalPath switch
            {
                "/stopped" => throw new HttpException(HttpStatusCode.ServiceUnavailable, "engine\nstopped"),
                "/wrapped" => throw new TargetInvocationException(new HttpException(409, "conflict")),
                _ => throw new InvalidOperationException("other"),
            });

            using (var r = await Http.GetAsync(host.Url + "/stopped"))
            {
                Assert.Equal(HttpStatusCode.ServiceUnavailable, r.StatusCode);
                // The newline in the message becomes a space in the reason phrase.
                Assert.Equal("engine stopped", r.ReasonPhrase);
            }
            // An HttpException wrapped in TargetInvocationException is unwrapped, giving 409. Any
            // other exception gives 500.
            Assert.Equal(HttpStatusCode.Conflict, (await Get(host.Url + "/wrapped")).code);
            Assert.Equal(HttpStatusCode.InternalServerError, (await Get(host.Url + "/other")).code);
        }

        [Fact]
        public void Server_StopRightAfterStartReturns()
        {
            // Starting and stopping on a pool thread must finish within five seconds, or Wait
            // returns false and the test fails.
            var run = Task.Run(() => new Host((s, c) => Task.CompletedTask).Dispose());
            Assert.True(run.Wait(5000));
        }

        [Fact]
        public async Task Mount_StripsPrefix_AndRedirectsMissingSlash()
        {
            var api = new Router();
            // The mounted router sees the URL with the "/api" prefix removed.
            api.Use(ctx => ctx.Send(ctx.Url));
            var router = new Router();
            router.Mount("/api/", api);
            using var host = new Host(WithErrorHandlers(router));

            Assert.Equal((HttpStatusCode.OK, "/users/5"), await Get(host.Url + "/api/users/5"));
            // A request to the mount point without its trailing slash gets a permanent redirect to
            // "/api/" that keeps the query string.
            using var r = await Http.GetAsync(host.Url + "/api?x=1");
            Assert.Equal(HttpStatusCode.MovedPermanently, r.StatusCode);
            Assert.Equal("/api/?x=1", r.Headers.Location.OriginalString);
            // "/apix" shares characters with the prefix but not a whole path segment, so it is not
            // mounted there.
            Assert.Equal(HttpStatusCode.NotFound, (await Get(host.Url + "/apix")).code);
        }

        [Fact]
        public void UrlPattern_MatchesParametersAndRegexParts_OnSegmentBoundaries()
        {
            // A pattern matches a leading part of the URL that ends on a segment boundary. The
            // matched part becomes UrlBase and the rest UrlRemaining, and ":id" captures "42".
            var m = UrlPattern.MatchUrlPattern("/user/:id", "/user/42/posts");
            Assert.Equal("42", m.Parameters.Get<string>("id"));
            Assert.Equal("/user/42", m.UrlBase);
            Assert.Equal("/posts", m.UrlRemaining);

            // A parameter may carry a regex, which must cover the whole segment, so "12ab" fails.
            Assert.Equal("12", UrlPattern.MatchUrlPattern("/n/:num([0-9]+)", "/n/12").Parameters.Get<string>("num"));
            Assert.Null(UrlPattern.MatchUrlPattern("/n/:num([0-9]+)", "/n/ab"));
            Assert.Null(UrlPattern.MatchUrlPattern("/n/:num([0-9]+)", "/n/12ab"));
            // Literal parts match regardless of case.
            Assert.NotNull(UrlPattern.MatchUrlPattern("/v(\\d+)/x", "/V2/x"));
            Assert.Null(UrlPattern.MatchUrlPattern("/api", "/apix"));
        }

        [Fact]
        public void UrlPattern_MatchesUnderscoreLiterally()
        {
            // The underscore is matched as an ordinary character.
            Assert.Equal("/set_list", UrlPattern.MatchUrlPattern("/set_list", "/set_list/1").UrlBase);
        }

        [Fact]
        public async Task VerbRoutes_AnswerOnlyTheirMethod()
        {
            var router = new Router();
            router.Get("/r/:id", ctx => ctx.Send("get " + ctx.Parameters.Get<string>("id")));
            router.Post("/r/:id", ctx => ctx.Send("post"));
            router.Put("/r/:id", ctx => ctx.Send("put"));
            router.Delete("/r/:id", async ctx => await ctx.SendAsync("delete"));
            using var host = new Host(WithErrorHandlers(router));

            Assert.Equal((HttpStatusCode.OK, "get 7"), await Get(host.Url + "/r/7"));
            Assert.Equal("post", (await Send(HttpMethod.Post, host.Url + "/r/7")).body);
            Assert.Equal("put", (await Send(HttpMethod.Put, host.Url + "/r/7")).body);
            Assert.Equal("delete", (await Send(HttpMethod.Delete, host.Url + "/r/7")).body);
            // A method with no route, such as PATCH, falls through to 404. So does a longer path:
            // verb routes match the whole path, unlike Mount.
            Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Patch, host.Url + "/r/7")).code);
            Assert.Equal(HttpStatusCode.NotFound, (await Get(host.Url + "/r/7/more")).code);
        }

        public class ItemsApi
        {
            /// <summary>
            /// The route parameter "id" is converted to int for the method, so "/items/21" gives
            /// "item 42".
            /// </summary>
            [HttpRoute("/items/:id")]
            public string Item(int id) => $"item {id * 2}";

            /// <summary>
            /// This action answers POST only. Name and count are bound from the query string, and
            /// the string result of the Task is sent as the body.
            /// </summary>
            [HttpPost, HttpRoute("/items")]
            public Task<string> Add(string name, int count) => Task.FromResult($"added {count} {name}");

            [HttpRoute("/busy")]
            public string Busy() => throw new HttpException(409, "busy");
        }

        [Fact]
        public async Task AttributeRouting_BindsRouteAndQueryParameters()
        {
            var router = new Router();
            // Passing an object to Router builds routes from the object's attributed methods.
            router.Mount("/api/", new Router(new ItemsApi()));
            using var host = new Host(WithErrorHandlers(router));

            Assert.Equal((HttpStatusCode.OK, "item 42"), await Get(host.Url + "/api/items/21"));
            Assert.Equal("added 3 pens", (await Send(HttpMethod.Post, host.Url + "/api/items?name=pens&count=3")).body);
            // GET is not allowed on Add, and a missing int parameter declines the request.
            Assert.Equal(HttpStatusCode.NotFound, (await Get(host.Url + "/api/items?name=pens&count=3")).code);
            Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Post, host.Url + "/api/items?name=pens")).code);
            Assert.Equal(HttpStatusCode.Conflict, (await Get(host.Url + "/api/busy")).code);
        }

        static string TempFolder()
        {
            // A new Guid in the name keeps calls from sharing a folder.
            var dir = Path.Combine(Path.GetTempPath(), "ease-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "site", "docs"));
            File.WriteAllText(Path.Combine(dir, "site", "index.html"), "home");
            File.WriteAllText(Path.Combine(dir, "site", "about.html"), "about");
            File.WriteAllText(Path.Combine(dir, "site", "docs", "index.html"), "docs");
            // secret.txt lies outside the "site" folder that the handlers serve, so it can test
            // paths that climb out of the root.
            File.WriteAllText(Path.Combine(dir, "secret.txt"), "secret");
            return dir;
        }

        [Fact]
        public async Task FileSystemHandler_ServesDefaultFileAndExtensionlessNames()
        {
            var dir = TempFolder();
            var router = new Router();
            router.Mount("/", new FileSystemHandler(Path.Combine(dir, "site")));
            using var host = new Host(WithErrorHandlers(router));

            // "/" serves index.html, with a content type that follows from its extension.
            using (var r = await Http.GetAsync(host.Url + "/"))
            {
                Assert.Equal("home", await r.Content.ReadAsStringAsync());
                Assert.Equal("text/html", r.Content.Headers.ContentType.MediaType);
            }
            // A name without an extension finds its .html file.
            Assert.Equal((HttpStatusCode.OK, "about"), await Get(host.Url + "/about"));
            Assert.Equal((HttpStatusCode.OK, "docs"), await Get(host.Url + "/docs/"));
            // A folder asked for without a trailing slash is redirected to the slashed form.
            using (var r = await Http.GetAsync(host.Url + "/docs"))
                Assert.Equal("/docs/", r.Headers.Location.OriginalString);
            Assert.Equal(HttpStatusCode.NotFound, (await Get(host.Url + "/missing")).code);
            // The folder is removed only when all the assertions above have passed.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void FileSystemProvider_RefusesPathsOutsideItsRoot()
        {
            var dir = TempFolder();
            var provider = new FileSystemProvider(Path.Combine(dir, "site"));
            Assert.True(provider.IsFile("about.html"));
            // A path that climbs above the root with ".." is treated as absent. IsFile is false,
            // OpenFile throws FileNotFoundException, and IsDirectory is false for the parent.
            Assert.False(provider.IsFile(Path.Combine("..", "secret.txt")));
            Assert.Throws<FileNotFoundException>(() => provider.OpenFile(Path.Combine("..", "secret.txt")));
            Assert.False(provider.IsDirectory(".."));
            Directory.Delete(dir, true);
        }

        [Fact]
        public async Task ZipFileSystemProvider_ServesFilesAndFoldersFromAZip()
        {
            var zip = Path.Combine(Path.GetTempPath(), "ease-" + Guid.NewGuid().ToString("N") + ".zip");
            using (var a = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(a.CreateEntry("index.html").Open())) w.Write("zip home");
                using (var w = new StreamWriter(a.CreateEntry("css/site.css").Open())) w.Write("body{}");
                // "guide/" has its own folder entry, while "css" exists only through the path of
                // site.css. Both act as folders below.
                a.CreateEntry("guide/");
                using (var w = new StreamWriter(a.CreateEntry("guide/index.html").Open())) w.Write("guide");
            }
            var router = new Router();
            router.Mount("/ui/", new FileSystemHandler(new ZipFileSystemProvider(zip)));
            using var host = new Host(WithErrorHandlers(router));

            Assert.Equal((HttpStatusCode.OK, "zip home"), await Get(host.Url + "/ui/"));
            using (var r = await Http.GetAsync(host.Url + "/ui/css/site.css"))
            {
                Assert.Equal("body{}", await r.Content.ReadAsStringAsync());
                Assert.Equal("text/css", r.Content.Headers.ContentType.MediaType);
            }
            // The implied css folder gets the same trailing-slash redirect as a real folder.
            using (var r = await Http.GetAsync(host.Url + "/ui/css"))
                Assert.Equal("/ui/css/", r.Headers.Location.OriginalString);
            Assert.Equal(HttpStatusCode.NotFound, (await Get(host.Url + "/ui/nope.js")).code);
            Assert.Equal((HttpStatusCode.OK, "guide"), await Get(host.Url + "/ui/guide/"));
        }

        [Fact]
        public async Task CachedSend_AnswersMatchingETagWith304()
        {
            var dir = TempFolder();
            var router = new Router();
            router.Mount("/", new FileSystemHandler(Path.Combine(dir, "site")));
            using var host = new Host(WithErrorHandlers(router));

            string etag;
            // The first plain GET yields the ETag the server gives for the file.
            using (var r = await Http.GetAsync(host.Url + "/about.html"))
                etag = r.Headers.ETag.Tag;

            async Task<(HttpStatusCode, string)> Conditional(string tag)
            {
                var req = new HttpRequestMessage(HttpMethod.Get, host.Url + "/about.html");
                req.Headers.TryAddWithoutValidation("If-None-Match", tag);
                using var r = await Http.SendAsync(req);
                return (r.StatusCode, await r.Content.ReadAsStringAsync());
            }
            // A matching If-None-Match gets 304 with no body.
            Assert.Equal((HttpStatusCode.NotModified, ""), await Conditional(etag));
            File.WriteAllText(Path.Combine(dir, "site", "about.html"), "changed");
            // After the file changes, the old tag no longer matches and the full new content comes
            // back.
            Assert.Equal((HttpStatusCode.OK, "changed"), await Conditional(etag));
            Directory.Delete(dir, true);
        }

        public class EchoConnection : WebSocketConnection
        {
            /// <summary>
            /// Each text message received is answered with "echo " plus the text, and the method
            /// itself completes at once.
            /// </summary>
            protected override Task OnReceiveText(string text)
            {
                Send("echo " + text);
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task WebSocketHandler_EchoesText()
        {
            var router = new Router();
            router.Mount("/socket/", new WebSocketHandler<EchoConnection>());
            using var host = new Host(WithErrorHandlers(router));

            using var ws = new ClientWebSocket();
            // Cancels every socket call after ten seconds, so a hung exchange fails the test.
            using var cts = new CancellationTokenSource(10000);
            // The WebSocket URL is the host URL with the ws scheme.
            await ws.ConnectAsync(new Uri(host.Url.Replace("http:", "ws:") + "/socket/"), cts.Token);
            await ws.SendAsync(Encoding.UTF8.GetBytes("hi"), WebSocketMessageType.Text, true, cts.Token);
            var buf = new byte[100];
            var got = await ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token);
            Assert.Equal("echo hi", Encoding.UTF8.GetString(buf, 0, got.Count));

            // A text message bigger than the receive buffer reaches the handler whole.
            var big = new string('é', 3000);
            await ws.SendAsync(Encoding.UTF8.GetBytes(big), WebSocketMessageType.Text, true, cts.Token);
            var all = new MemoryStream();
            buf = new byte[1000];
            // The reply takes several reads, so chunks are gathered until EndOfMessage.
            do
            {
                got = await ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token);
                all.Write(buf, 0, got.Count);
            } while (!got.EndOfMessage);
            Assert.Equal("echo " + big, Encoding.UTF8.GetString(all.ToArray()));
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token);

            // A plain request to the socket end point is refused.
            Assert.Equal(HttpStatusCode.BadRequest, (await Get(host.Url + "/socket/")).code);
        }
    }
}
