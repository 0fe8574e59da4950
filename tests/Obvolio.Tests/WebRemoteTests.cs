/*
 * Drives the running TestApp as an outside client would: HTTP calls go through one shared
 * HttpClient, and the socket API goes through SocketClient, a ClientWebSocket whose reader thread
 * keeps every message. The song and set list files are written once per run by MakeFiles, reached
 * through a Lazy in the constructor. After each test, Dispose closes the set list and song and
 * restarts the engine if it was left stopped, so no test starts from another's leftovers.
 * Application state is changed on the run loop through TestApp.Run. Results that arrive later are
 * awaited by polling with a five-second limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Obvolio.Racks;
using Obvolio.SetLists;
using Obvolio.ShowNotes;
using Xunit;

namespace Obvolio.Tests
{
    // The web remote (Obvolio/src/Network) as a client sees it: REST calls with HttpClient and
    // the socket API with ClientWebSocket, against TestApp's server. Songs and the set list are
    // made and saved through the application's own code.
    public class WebRemoteTests : IDisposable
    {
        /// <summary>
        /// The folder is static with a GUID name, so every test in the class shares one set of
        /// files for the run.
        /// </summary>
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvolio-webremote-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The ten-second timeout makes a hung server fail the test instead of blocking it.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(TestApp.BaseUrl), Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Lazy runs MakeFiles at most once, however many test instances are built.
        /// </summary>
        static readonly Lazy<bool> Files = new Lazy<bool>(MakeFiles);

        // A 3x2 PNG
        static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAIAAAASFvFNAAAAEElEQVR4nGP4z8AAQQxwFgBB0gX7h/C5SAAAAABJRU5ErkJggg==");

        static string SetListFile => Path.Combine(Folder, "Gig.obvolioSetList");
        static string SongFile(string name) => Path.Combine(Folder, name + ".obvolioSong");
        static ObvolioApp App => TestApp.App;

        public WebRemoteTests()
        {
            ObvolioApp.Instance = TestApp.App;
            // Reading Value forces the files to exist before any test. MakeFiles either returns
            // true or throws.
            Assert.True(Files.Value);
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test. Restarting the engine here undoes a test that
            // stopped it.
            TestApp.Run(() =>
            {
                App.CloseSetList();
                App.CloseSong();
                if (!App.Environment.IsStarted)
                    App.StartEngine();
            });
        }

        // Songs Alpha and Beta (a text note with a variable and an image note, states Verse pc 5
        // and Chorus pc 6) and set list Gig: Alpha (program 3), a break, Beta (program 4)
        static bool MakeFiles()
        {
            Directory.CreateDirectory(Folder);
            // The image is written before the songs, so each ImageFile names a file that exists.
            File.WriteAllBytes(Path.Combine(Folder, "pic.png"), Png);
            TestApp.Run(() =>
            {
                foreach (var name in new[] { "Alpha", "Beta" })
                {
                    // A new song on each pass keeps Beta from carrying Alpha's notes and states.
                    App.NewSong(null);
                    // $(State) resolves to the current state's name; the socket tests expect "Part
                    // Verse" and later "Part Chorus".
                    App.Song.ShowNotes.Add(new ShowNote { Text = "Part $(State)" });
                    App.Song.ShowNotes.Add(new ShowNote { Text = "Pic", ImageFile = Path.Combine(Folder, "pic.png") });
                    // Verse gets program 5 and Chorus program 6, which loadStateByProgram matches
                    // later.
                    App.Song.InsertState("Verse", 5, null, false, false);
                    App.Song.InsertState("Chorus", 6, null, false, false);
                    Assert.True(App.SaveSong(SongFile(name)));
                }
                App.NewSetList(null);
                // Index -1 appends, giving the order Alpha, break, Beta at indices 0, 1 and 2.
                App.SetList.InsertEntry(-1, new SetListSong { SongFile = SongFile("Alpha"), ProgramNumber = 3 });
                App.SetList.InsertEntry(-1, new SetListBreak { Title = "Interval" });
                App.SetList.InsertEntry(-1, new SetListSong { SongFile = SongFile("Beta"), ProgramNumber = 4 });
                Assert.True(App.SaveSetList(SetListFile));
                // Everything is closed again, so each test starts with no song and no set list
                // open.
                App.CloseSetList();
                App.CloseSong();
            });
            return true;
        }

        /// <summary>
        /// Error statuses are returned as values instead of being thrown, so tests can assert 4xx
        /// and 5xx codes.
        /// </summary>
        static (int Code, string Body) Get(string path)
        {
            var r = Http.GetAsync(path).Result;
            return ((int)r.StatusCode, r.Content.ReadAsStringAsync().Result);
        }

        internal static (int Code, string Body) Post(string path, string json = "{}")
        {
            var r = Http.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            return ((int)r.StatusCode, r.Content.ReadAsStringAsync().Result);
        }

        static JsonElement GetJson(string path)
        {
            var (code, body) = Get(path);
            Assert.Equal(200, code);
            return JsonDocument.Parse(body).RootElement;
        }

        /// <summary>
        /// Polls every 20 ms and fails through Assert once five seconds have passed.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            var end = DateTime.UtcNow.AddSeconds(5);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The index is -1 while no song of the set list is loaded.
        /// </summary>
        static int CurrentSongIndex() => GetJson("/api/setlist/currentSong").GetProperty("index").GetInt32();
        static int CurrentStateIndex() => GetJson("/api/songstates/currentState").GetProperty("index").GetInt32();

        // A socket API client keeping every message it receives
        class SocketClient : IDisposable
        {
            readonly ClientWebSocket _ws = new ClientWebSocket();
            /// <summary>
            /// The reader thread adds to _messages and the test thread reads it, so every access is
            /// made under a lock on the list.
            /// </summary>
            readonly List<JsonElement> _messages = new List<JsonElement>();
            readonly Thread _reader;
            /// <summary>
            /// _rid is incremented before each Call, so the first rid is 1. A rid of 0 asks for no
            /// reply.
            /// </summary>
            int _rid;

            public SocketClient()
            {
                // Connects to /api/socket/ on TestApp's port, waiting up to five seconds, then
                // starts the reader. The reader is a background thread, so it cannot keep the
                // process alive.
                _ws.ConnectAsync(new Uri("ws://127.0.0.1:" + TestApp.Port + "/api/socket/"), CancellationToken.None).Wait(5000);
                _reader = new Thread(Read) { IsBackground = true };
                _reader.Start();
            }

            void Read()
            {
                // A message longer than one frame arrives in parts; they are appended until
                // EndOfMessage.
                var buffer = new byte[65536];
                // Receive errors surface through .Result as AggregateException, for example once
                // Dispose closes the socket. They end the loop quietly.
                try
                {
                    while (_ws.State == WebSocketState.Open)
                    {
                        var text = new StringBuilder();
                        WebSocketReceiveResult r;
                        do
                        {
                            r = _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                            text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                        } while (!r.EndOfMessage);
                        if (r.MessageType == WebSocketMessageType.Close)
                            break;
                        lock (_messages)
                            _messages.Add(JsonDocument.Parse(text.ToString()).RootElement.Clone());
                    }
                }
                catch (AggregateException)
                {
                }
            }

            /// <summary>
            /// The whole message goes as one text frame, and the call blocks until it is sent.
            /// </summary>
            public void Send(string json) =>
                _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

            // Sends {rid, method, ep|epid, data} and returns the reply with that rid
            public JsonElement Call(string method, string ep, int epid = 0, string data = null)
            {
                // For example, Call("POST", "/watch", 3, "{\"pattern\":\"x\"}") as the first call
                // sends {"rid":1,"method":"POST","epid":3,"data":{"pattern":"x"}}. A null ep or an
                // epid of 0 is left out, and data is inserted as raw JSON text.
                int rid = ++_rid;
                Send($"{{\"rid\":{rid},\"method\":\"{method}\"" + (ep != null ? $",\"ep\":\"{ep}\"" : "") +
                    (epid != 0 ? $",\"epid\":{epid}" : "") + (data != null ? ",\"data\":" + data : "") + "}");
                // The search covers all kept messages, so a reply that arrived before the wait
                // began is still found.
                return WaitFor(m => m.TryGetProperty("rid", out var r) && r.GetInt32() == rid);
            }

            // Waits for an event of the endpoint and returns its data
            public JsonElement Event(int epid, string eventName, Func<JsonElement, bool> match = null) =>
                WaitFor(m => m.TryGetProperty("eventName", out var e) && e.GetString() == eventName &&
                    m.GetProperty("epid").GetInt32() == epid && (match == null || match(m.GetProperty("data")))).GetProperty("data");

            public int Count(Func<JsonElement, bool> match)
            {
                lock (_messages)
                    return _messages.Count(match);
            }

            /// <summary>
            /// Messages are never removed, so a match can be an earlier message; callers tell them
            /// apart by id or value. After five seconds the assertion fails and lists everything
            /// received.
            /// </summary>
            public JsonElement WaitFor(Func<JsonElement, bool> match)
            {
                var end = DateTime.UtcNow.AddSeconds(5);
                while (true)
                {
                    lock (_messages)
                    {
                        foreach (var m in _messages)
                            if (match(m))
                                return m;
                        Assert.True(DateTime.UtcNow < end, "no such message; received:\n" + string.Join("\n", _messages));
                    }
                    // The sleep is outside the lock, so the reader can add messages meanwhile.
                    Thread.Sleep(10);
                }
            }

            public void Dispose()
            {
                // Errors while closing are ignored; the socket is disposed either way.
                try { _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000); } catch { }
                _ws.Dispose();
            }
        }

        [Fact]
        public void EngineEndpointsStartStopAndRestartTheEngineAndGateTheOtherEndpoints()
        {
            int changes = 0;
            Action counter = () => changes++;
            // The handler is attached on the run loop and removed in finally, so later tests do
            // not keep counting.
            TestApp.Run(() => App.Environment.StartedStateChange += counter);
            try
            {
                Assert.True(GetJson("/api/engine/").GetProperty("isStarted").GetBoolean());
                Assert.Equal(400, Get("/api/socket/").Code);       // socket API mounted: not a socket request

                Assert.Equal(200, Post("/api/engine/stop").Code);
                Assert.False(GetJson("/api/engine/").GetProperty("isStarted").GetBoolean());
                // With the engine stopped, engine-bound endpoints answer 503, and the socket API
                // is not mounted at all.
                Assert.Equal(503, Get("/api/transport/").Code);
                Assert.Equal(404, Get("/api/socket/").Code);       // socket API disabled
                Assert.Equal(404, Get("/api/nothing").Code);

                // startStop toggles the engine; here it starts it.
                Assert.Equal(200, Post("/api/engine/startStop").Code);
                Assert.True(GetJson("/api/engine/").GetProperty("isStarted").GetBoolean());
                Assert.Equal(200, Get("/api/transport/").Code);
                Assert.Equal(400, Get("/api/socket/").Code);

                Assert.Equal(200, Post("/api/engine/startStop").Code);
                Assert.Equal(200, Post("/api/engine/start").Code);
                // Counting the changes: stop (1), startStop starting (2), startStop stopping (3),
                // start (4).
                Assert.Equal(4, changes);

                Assert.Equal(200, Post("/api/engine/restart").Code);
                // A restart stops and then starts, which is two more changes. They come after the
                // reply, so the count is polled.
                WaitFor(() => changes == 6);
                Assert.True(GetJson("/api/engine/").GetProperty("isStarted").GetBoolean());
            }
            finally
            {
                TestApp.Run(() => App.Environment.StartedStateChange -= counter);
            }
        }

        [Fact]
        public void ServerRestartsAndServesAppInfoTheSongsFolderAndShowNoteImages()
        {
            // The songs folder and the web folders (a folder or a zip beside the program) are
            // mounted when the server starts
            File.WriteAllText(Path.Combine(Folder, "index.html"), "<p>set</p>");
            // The web folders go into the entry assembly's folder, since the server mounts those
            // beside the program.
            var install = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            var webFolder = Path.Combine(install, "WebRemoteTestDir.webfolder");
            var webZip = Path.Combine(install, "WebRemoteTestZip.webfolder");
            Directory.CreateDirectory(webFolder);
            File.WriteAllText(Path.Combine(webFolder, "index.html"), "<p>folder</p>");
            // An old zip is deleted first, because ZipArchiveMode.Create throws on an existing
            // file.
            File.Delete(webZip);
            using (var zip = System.IO.Compression.ZipFile.Open(webZip, System.IO.Compression.ZipArchiveMode.Create))
                using (var w = new StreamWriter(zip.CreateEntry("index.html").Open()))
                    w.Write("<p>zip</p>");
            // The songs folder is remembered so that finally can restore it.
            var songs = TestApp.Run(() => App.SongsFolder);
            try
            {
                TestApp.Run(() => App.NetworkServer.Stop());
                // With the server stopped, the request itself fails instead of returning a status.
                Assert.ThrowsAny<Exception>(() => Get("/api/engine/"));
                // On restart the server mounts the new songs folder under /files/ and each web
                // folder under its name without ".webfolder".
                TestApp.Run(() => { App.SongsFolder = Folder; App.NetworkServer.Start(); });
                Assert.Equal((200, "<p>set</p>"), Get("/files/"));
                Assert.Equal((200, "<p>folder</p>"), Get("/WebRemoteTestDir/"));
                Assert.Equal((200, "<p>zip</p>"), Get("/WebRemoteTestZip/index.html"));
            }
            finally
            {
                // Restoring the folder and deleting both web folders keeps later server starts
                // from mounting them.
                TestApp.Run(() => App.SongsFolder = songs);
                Directory.Delete(webFolder, true);
                File.Delete(webZip);
            }

            var info = GetJson("/api/application/");
            Assert.Equal("Obvolio", info.GetProperty("productName").GetString());
            Assert.Equal(15, info.GetProperty("colors").GetArrayLength());

            TestApp.Run(() => App.OpenSong(SongFile("Alpha"), null));
            // Item 1 is the "Pic" note, whose image is reported as 3 by 2.
            var note = GetJson("/api/shownotes/").GetProperty("items")[1];
            Assert.Equal((3, 2), (note.GetProperty("imageWidth").GetInt32(), note.GetProperty("imageHeight").GetInt32()));
            var image = Http.GetAsync(note.GetProperty("imageUrl").GetString()).Result;
            Assert.Equal("image/png", image.Content.Headers.ContentType.MediaType);
            // The image URL from the note serves the exact bytes written, as PNG.
            Assert.Equal(Png, image.Content.ReadAsByteArrayAsync().Result);
            // An image id that was never issued gives 404.
            Assert.Equal(404, Get("/api/images/" + Guid.NewGuid()).Code);
        }

        [Fact]
        public void SetListEndpointsListTheSetAndLoadSongsByIndexProgramAndDirection()
        {
            // With no set list open, the body is empty rather than JSON.
            Assert.Equal("", Get("/api/setlist/").Body);
            TestApp.Run(() => App.OpenSetList(SetListFile));

            var set = GetJson("/api/setlist/");
            Assert.Equal("Gig", set.GetProperty("name").GetString());
            var items = set.GetProperty("items");
            Assert.Equal(("song", "Alpha", 3), (items[0].GetProperty("type").GetString(), items[0].GetProperty("name").GetString(), items[0].GetProperty("program").GetInt32()));
            Assert.Equal(("break", "Interval"), (items[1].GetProperty("type").GetString(), items[1].GetProperty("title").GetString()));
            Assert.Equal(-1, CurrentSongIndex());

            // The song loads after the reply, so the current index is polled instead of read once.
            Assert.Equal(200, Post("/api/setlist/loadSongByIndex", "{\"index\":0}").Code);
            WaitFor(() => CurrentSongIndex() == 0);
            Assert.Equal("Alpha", GetJson("/api/song/").GetProperty("name").GetString());
            Assert.Equal(200, Post("/api/setlist/loadSongByIndex", "{\"index\":1}").Code);  // a break: loads nothing
            // There are only three entries, so index 3 is out of range.
            Assert.Equal(400, Post("/api/setlist/loadSongByIndex", "{\"index\":3}").Code);
            Assert.Equal(400, Post("/api/setlist/loadSongByIndex").Code);                   // index missing

            // Program 4 belongs to Beta, at index 2. Program 9 belongs to no entry and gives 400.
            Assert.Equal(200, Post("/api/setlist/loadSongByProgram", "{\"pr\":4}").Code);
            WaitFor(() => CurrentSongIndex() == 2);
            Assert.Equal(400, Post("/api/setlist/loadSongByProgram", "{\"pr\":9}").Code);

            Post("/api/setlist/loadFirstSong");
            WaitFor(() => CurrentSongIndex() == 0);
            Post("/api/setlist/loadLastSong");
            WaitFor(() => CurrentSongIndex() == 2);
            // Going back from index 2 skips the break and lands on 0. From 0, going back with wrap
            // lands on the last song, 2.
            Post("/api/setlist/loadNextSong", "{\"direction\":-1}");
            WaitFor(() => CurrentSongIndex() == 0);
            Post("/api/setlist/loadNextSong", "{\"direction\":-1,\"wrap\":true}");
            WaitFor(() => CurrentSongIndex() == 2);
            Assert.Equal("Beta", GetJson("/api/setlist/currentSong").GetProperty("item").GetProperty("name").GetString());
        }

        [Fact]
        public void StateEndpointsListAndLoadTheCurrentSongsStates()
        {
            // The song opens at Verse, so current is 0.
            TestApp.Run(() => App.OpenSong(SongFile("Beta"), "Verse"));
            var states = GetJson("/api/songstates/");
            Assert.Equal(0, states.GetProperty("current").GetInt32());
            Assert.Equal(new[] { "Verse", "Chorus" }, states.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
            Assert.Equal(6, states.GetProperty("items")[1].GetProperty("pc").GetInt32());

            // State loads are read right after the reply, without polling.
            Assert.Equal(200, Post("/api/songstates/loadStateByIndex", "{\"index\":1}").Code);
            Assert.Equal(1, CurrentStateIndex());
            Assert.Equal("Chorus", GetJson("/api/song/").GetProperty("state").GetString());
            // There are two states, so index 2 is out of range. Program 5 is Verse at index 0;
            // program 1 matches no state.
            Assert.Equal(400, Post("/api/songstates/loadStateByIndex", "{\"index\":2}").Code);
            Assert.Equal(200, Post("/api/songstates/loadStateByProgram", "{\"pr\":5}").Code);
            Assert.Equal(0, CurrentStateIndex());
            Assert.Equal(400, Post("/api/songstates/loadStateByProgram", "{\"pr\":1}").Code);

            Post("/api/songstates/loadLastState");
            Assert.Equal(1, CurrentStateIndex());
            Post("/api/songstates/loadFirstState");
            Assert.Equal(0, CurrentStateIndex());
            Post("/api/songstates/loadNextState");
            Assert.Equal(1, CurrentStateIndex());
            // From the last state, index 1, the next state with wrap is the first, index 0.
            Post("/api/songstates/loadNextState", "{\"wrap\":true}");
            Assert.Equal(0, CurrentStateIndex());
            // Loading states does not reorder the list.
            Assert.Equal("Chorus", GetJson("/api/songstates/").GetProperty("items")[1].GetProperty("name").GetString());
        }

        [Fact]
        public void TransportEndpointsPlayPauseAndStopTheMasterTransport()
        {
            TestApp.Run(() => App.OpenSong(SongFile("Alpha"), null));
            string State() => GetJson("/api/transport/").GetProperty("state").GetString();
            Assert.Equal("stopped", State());
            // Alpha sets no time signature, and the transport reports 4.
            Assert.Equal(4, GetJson("/api/transport/").GetProperty("timeSigNum").GetInt32());
            Post("/api/transport/play");
            Assert.Equal("playing", State());
            Post("/api/transport/pause");
            Assert.Equal("paused", State());
            Post("/api/transport/stop");
            Assert.Equal("stopped", State());
        }

        [Fact]
        public void BindingEndpointsListInvokeAndQueryBindingPoints()
        {
            TestApp.Run(() => App.OpenSong(SongFile("Alpha"), null));
            var names = GetJson("/api/bindings/availableBindingPoints").EnumerateArray()
                .Select(x => x.GetProperty("bindingPointName").GetString()).ToList();
            Assert.Contains("midiInputPort.Onscreen Keyboard", names);
            Assert.Contains("midiOutputPort.External Synth", names);
            Assert.Contains("global.metronome.tempo", names);

            Assert.Equal(200, Post("/api/bindings/invoke", "{\"name\":\"global.metronome.tempo\",\"value\":97}").Code);
            // The value invoked on the tempo binding point shows up both in the transport and in a
            // query.
            Assert.Equal(97, GetJson("/api/transport/").GetProperty("tempo").GetDouble());
            var (code, body) = Post("/api/bindings/query", "{\"name\":\"global.metronome.tempo\"}");
            Assert.Equal(97, JsonDocument.Parse(body).RootElement.GetProperty("value").GetDouble());
            // An "indicies" array on the tempo binding point is refused with 500.
            Assert.Equal(500, Post("/api/bindings/invoke", "{\"name\":\"global.metronome.tempo\",\"indicies\":[1],\"value\":90}").Code);
            // An input port cannot be queried, so the answer is 500.
            Assert.Equal(500, Post("/api/bindings/query", "{\"name\":\"midiInputPort.Onscreen Keyboard\"}").Code);
            Assert.Equal(200, Post("/api/bindings/invoke", "{\"name\":\"midiOutputPort.External Synth\",\"value\":\" \"}").Code);   // blank: nothing sent
        }

        // The headless program has no GUI commands and no preset lists
        [Fact]
        public void CommandsEndpointsAndPresetBindingsAnswerWithoutAGui()
        {
            TestApp.Run(() => App.OpenSong(SongFile("Alpha"), null));
            Assert.Equal((200, "[]"), Get("/api/commands/availableCommands"));
            // An unknown command id still gets a reply, with "failed" in its body.
            Assert.Contains("\"failed\"", Post("/api/commands/invoke", "{\"id\":\"x\"}").Body);
            // nextTempoPreset answers 200 even though there are no preset lists.
            Assert.Equal(200, Post("/api/bindings/invoke", "{\"name\":\"global.metronome.nextTempoPreset\",\"value\":1}").Code);
        }

        // The program polls the transport and the time based variables: their watches fire on their own
        [Fact]
        public void PolledTransportAndPerformanceVariablesPushTheirChanges()
        {
            TestApp.Run(() => App.OpenSong(SongFile("Alpha"), null));
            using (var socket = new SocketClient())
            {
                int variables = socket.Call("OPEN", "/api/variables").GetProperty("epid").GetInt32();
                // Each watch reply carries an id that later patternChanged events name.
                int count = socket.Call("POST", "/watch", variables, "{\"pattern\":\"$(CoreObjectCount)\"}").GetProperty("data").GetProperty("id").GetInt32();
                int position = socket.Call("POST", "/watch", variables, "{\"pattern\":\"$(TransportPosition)\"}").GetProperty("data").GetProperty("id").GetInt32();
                // Opening a song with other objects changes $(CoreObjectCount), which must push a
                // change for the count watch without any request.
                TestApp.Run(() => App.OpenSong(BindingTests.WriteSong(Folder, "Objects"), null));
                socket.Event(variables, "patternChanged", d => d.GetProperty("id").GetInt32() == count);
                Post("/api/transport/play");
                // With the transport playing, at least three position changes must arrive for the
                // position watch.
                WaitFor(() => socket.Count(m => m.TryGetProperty("eventName", out var e) && e.GetString() == "patternChanged" &&
                    m.GetProperty("data").GetProperty("id").GetInt32() == position) >= 3);
                Post("/api/transport/stop");
            }
        }

        [Fact]
        public void OnscreenKeyboardEndpointsInjectMidiAndQueryControllers()
        {
            // The MIDI value is an object of channel, kind, controller and value. queryController
            // with the same fields returns it under value.Value.
            Assert.Equal(200, Post("/api/onscreenKeyboard/injectMidi", "{\"value\":{\"channel\":2,\"kind\":\"Controller\",\"controller\":11,\"value\":77}}").Code);
            Assert.Equal(200, Post("/api/onscreenKeyboard/injectMidi", "{\"value\":\" \"}").Code);   // blank: nothing sent
            var (code, body) = Post("/api/onscreenKeyboard/queryController", "{\"channel\":2,\"kind\":\"Controller\",\"controller\":11}");
            Assert.Equal(200, code);
            Assert.Equal(77, JsonDocument.Parse(body).RootElement.GetProperty("value").GetProperty("Value").GetInt32());
            // The same query form works for RpnCoarse.
            Post("/api/onscreenKeyboard/injectMidi", "{\"value\":{\"channel\":0,\"kind\":\"RpnCoarse\",\"controller\":5,\"value\":42}}");
            Assert.Equal(42, JsonDocument.Parse(Post("/api/onscreenKeyboard/queryController", "{\"channel\":0,\"kind\":\"RpnCoarse\",\"controller\":5}").Body).RootElement.GetProperty("value").GetProperty("Value").GetInt32());
            // A raw byte array is accepted. It opens with 240 and closes with 247, the MIDI
            // system-exclusive delimiters.
            Assert.Equal(200, Post("/api/onscreenKeyboard/injectMidi", "{\"value\":[240,67,16,247]}").Code);
            // A non-blank string that is not MIDI gives 500.
            Assert.Equal(500, Post("/api/onscreenKeyboard/injectMidi", "{\"value\":\"junk\"}").Code);
            // ChannelPressure has no controller number, so the field is left out.
            Post("/api/onscreenKeyboard/injectMidi", "{\"value\":{\"channel\":0,\"kind\":\"ChannelPressure\",\"value\":55}}");
            Assert.Equal(55, JsonDocument.Parse(Post("/api/onscreenKeyboard/queryController", "{\"channel\":0,\"kind\":\"ChannelPressure\"}").Body).RootElement.GetProperty("value").GetProperty("Value").GetInt32());
            Assert.Equal(500, Post("/api/onscreenKeyboard/watchController", "{\"channel\":0,\"kind\":\"PitchBend\"}").Code);  // socket only
        }

        [Fact]
        public void KeyRangesOfTheCurrentSongAreListedAndPushed()
        {
            TestApp.Run(() => App.OpenSong(SongFile("Alpha"), null));
            // Alpha has no routes, so it has no key ranges.
            Assert.Equal(0, GetJson("/api/keyranges/").GetProperty("keyRanges").GetArrayLength());
            using (var socket = new SocketClient())
            {
                int epid = socket.Call("OPEN", "/api/keyranges").GetProperty("epid").GetInt32();
                TestApp.Run(() =>
                {
                    var song = App.Song;
                    // The route is added to the song first and its key range fields are set
                    // afterwards; the pushed event must carry the values set after the Add.
                    var route = new MidiRoute { SourcePort = "Main Keyboard", TargetKind = song.OutputPorts.Kind, TargetName = song.OutputPorts.Name, TargetPort = "External Synth" };
                    song.InputPorts.Routes.Add(route);
                    route.KeyRangeMin = 36;
                    route.KeyRangeMax = 59;
                    route.Transpose = 12;
                    route.ShowKeyRange = true;
                });
                var pushed = socket.Event(epid, "keyRangesChanged").GetProperty("keyRanges")[0];
                Assert.Equal((36, 59, 12), (pushed.GetProperty("min").GetInt32(), pushed.GetProperty("max").GetInt32(), pushed.GetProperty("transpose").GetInt32()));
            }
            // After the socket is closed, the REST listing shows the same range, with a title.
            var range = GetJson("/api/keyranges/").GetProperty("keyRanges")[0];
            Assert.Equal((36, 59), (range.GetProperty("min").GetInt32(), range.GetProperty("max").GetInt32()));
            Assert.NotNull(range.GetProperty("title").GetString());
        }

        [Fact]
        public void SocketProtocolOpensCallsAndClosesEndpointsAndPushesEvents()
        {
            TestApp.Run(() => App.OpenSong(SongFile("Alpha"), null));
            using (var socket = new SocketClient())
            {
                var open = socket.Call("OPEN", "/api/transport");
                // An OPEN reply carries status, the new epid and the endpoint's current data.
                Assert.Equal(200, open.GetProperty("status").GetInt32());
                int epid = open.GetProperty("epid").GetInt32();
                Assert.Equal("stopped", open.GetProperty("data").GetProperty("state").GetString());

                // Calls on an open endpoint use a path relative to it, such as "/play".
                Assert.Equal(200, socket.Call("POST", "/play", epid).GetProperty("status").GetInt32());
                socket.Event(epid, "stateChanged", d => d.GetProperty("state").GetString() == "playing");

                // One-shot calls without an open endpoint
                Assert.Equal("playing", socket.Call("GET", "/api/transport").GetProperty("data").GetProperty("state").GetString());
                Assert.Equal("Alpha", socket.Call("GET", "/api/song").GetProperty("data").GetProperty("name").GetString());
                socket.Send("{\"rid\":0,\"method\":\"POST\",\"ep\":\"/api/transport/pause\"}");   // rid 0: no reply
                socket.Event(epid, "stateChanged", d => d.GetProperty("state").GetString() == "paused");

                // Errors
                Assert.Equal(404, socket.Call("GET", "/api/nothing").GetProperty("status").GetInt32());
                // epid 99 was never opened, so the answer is 400.
                Assert.Equal(400, socket.Call("GET", null, 99).GetProperty("status").GetInt32());
                // A path the open endpoint lacks gives 404.
                Assert.Equal(404, socket.Call("POST", "/nothing", epid).GetProperty("status").GetInt32());

                Assert.Equal(200, socket.Call("CLOSE", null, epid).GetProperty("status").GetInt32());
                // After CLOSE, the epid no longer works and gives 400.
                Assert.Equal(400, socket.Call("POST", "/stop", epid).GetProperty("status").GetInt32());
                Post("/api/transport/stop");
                // This reply is awaited before counting: by then no "stopped" event may have
                // reached the closed endpoint.
                Assert.Equal(200, socket.Call("GET", "/api/engine").GetProperty("status").GetInt32());
                Assert.Equal(0, socket.Count(m => m.TryGetProperty("eventName", out _) && m.GetProperty("data").GetProperty("state").GetString() == "stopped"));
            }
        }

        [Fact]
        public void SocketEndpointsFollowTheSetListSongStatesAndShowNotes()
        {
            TestApp.Run(() => App.OpenSetList(SetListFile));
            Post("/api/setlist/loadSongByIndex", "{\"index\":0}");
            WaitFor(() => CurrentSongIndex() == 0);
            using (var socket = new SocketClient())
            {
                int setList = socket.Call("OPEN", "/api/setlist").GetProperty("epid").GetInt32();
                int states = socket.Call("OPEN", "/api/songstates").GetProperty("epid").GetInt32();
                int song = socket.Call("OPEN", "/api/song").GetProperty("epid").GetInt32();
                var notes = socket.Call("OPEN", "/api/shownotes");
                // The set list loaded Alpha at Verse, so the first note resolves to "Part Verse".
                Assert.Equal("Part Verse", notes.GetProperty("data").GetProperty("items")[0].GetProperty("text").GetString());
                int shownotes = notes.GetProperty("epid").GetInt32();

                // One state load through the states endpoint must push events on four endpoints:
                // the new index, the song's state name, the set list's current part, and the first
                // note's resolved text.
                socket.Call("POST", "/loadStateByIndex", states, "{\"index\":1}");
                socket.Event(states, "currentStateChanged", d => d.GetProperty("current").GetInt32() == 1);
                socket.Event(song, "currentStateChanged", d => d.GetProperty("name").GetString() == "Chorus");
                socket.Event(setList, "currentSongPartChanged", d => d.GetProperty("index").GetInt32() == 1);
                socket.Event(shownotes, "itemChanged", d => d.GetProperty("item").GetProperty("text").GetString() == "Part Chorus");

                // The next song after 0 skips the break to index 2. Song, states and show notes
                // all follow Beta.
                socket.Call("POST", "/loadNextSong", setList, "{}");
                socket.Event(setList, "currentSongChanged", d => d.GetProperty("index").GetInt32() == 2);
                socket.Event(song, "songChanged", d => d.GetProperty("name").GetString() == "Beta");
                socket.Event(states, "songChanged", d => d.GetProperty("name").GetString() == "Beta");
                socket.Event(shownotes, "itemsReload");

                TestApp.Run(() => App.SetList.InsertEntry(-1, new SetListBreak { Title = "Encore" }));
                // The set list has three entries, so the appended break arrives as index 3.
                socket.Event(setList, "itemAdded", d => d.GetProperty("index").GetInt32() == 3 && d.GetProperty("item").GetProperty("title").GetString() == "Encore");
                TestApp.Run(() => App.CloseSetList());
                // Closing the set list pushes setListChanged with null data.
                socket.Event(setList, "setListChanged", d => d.ValueKind == JsonValueKind.Null);
            }
        }

        [Fact]
        public void OneShotSocketWatchIsRefusedAndTheValueStillChanges()
        {
            TestApp.Run(() => App.OpenSong(SongFile("Beta"), "Verse"));
            using (var socket = new SocketClient())
                Assert.Equal(500, socket.Call("POST", "/api/variables/watch", 0, "{\"pattern\":\"$(State)\"}").GetProperty("status").GetInt32());
            // The refused watch leaves state loading working.
            Assert.Equal(200, Post("/api/songstates/loadStateByIndex", "{\"index\":1}").Code);
            Assert.Equal(1, CurrentStateIndex());
        }

        [Fact]
        public void SocketWatchesPushVariableBindingAndKeyboardChanges()
        {
            TestApp.Run(() => App.OpenSong(SongFile("Beta"), "Verse"));
            var (code, body) = Post("/api/variables/resolve", "{\"pattern\":\"Now $(State)\"}");
            Assert.Equal("Now Verse", JsonDocument.Parse(body).RootElement.GetProperty("resolved").GetString());
            Assert.Equal(500, Post("/api/variables/watch", "{\"pattern\":\"$(State)\"}").Code);   // socket only

            using (var socket = new SocketClient())
            {
                int variables = socket.Call("OPEN", "/api/variables").GetProperty("epid").GetInt32();
                // The watch reply carries the current resolved text and the id that later events
                // name.
                var watch = socket.Call("POST", "/watch", variables, "{\"pattern\":\"Now $(State)\"}").GetProperty("data");
                Assert.Equal("Now Verse", watch.GetProperty("resolved").GetString());
                int patternId = watch.GetProperty("id").GetInt32();
                Post("/api/songstates/loadStateByIndex", "{\"index\":1}");
                socket.Event(variables, "patternChanged", d => d.GetProperty("id").GetInt32() == patternId && d.GetProperty("resolved").GetString() == "Now Chorus");

                // MIDI into the on-screen keyboard input reaches a watch of that input port
                int bindings = socket.Call("OPEN", "/api/bindings").GetProperty("epid").GetInt32();
                // The condition limits this watch to controller 7 on channel 0.
                int inId = socket.Call("POST", "/watch", bindings, "{\"name\":\"midiInputPort.Onscreen Keyboard\",\"condition\":{\"channel\":0,\"kind\":\"Controller\",\"controller\":7}}")
                    .GetProperty("data").GetProperty("id").GetInt32();
                // MIDI invoked on an output port reaches a watch of that port
                int outId = socket.Call("POST", "/watch", bindings, "{\"name\":\"midiOutputPort.External Synth\",\"condition\":{\"channel\":0,\"kind\":\"Controller\",\"controller\":10}}")
                    .GetProperty("data").GetProperty("id").GetInt32();
                int keyboard = socket.Call("OPEN", "/api/onscreenKeyboard").GetProperty("epid").GetInt32();
                var cc = socket.Call("POST", "/watchController", keyboard, "{\"channel\":0,\"kind\":\"Controller\",\"controller\":7}").GetProperty("data");

                // One injection of controller 7 is expected to reach both the binding watch and
                // the keyboard's controller watch.
                Post("/api/onscreenKeyboard/injectMidi", "{\"value\":{\"channel\":0,\"kind\":\"Controller\",\"controller\":7,\"value\":42}}");
                socket.Event(bindings, "invoked", d => d.GetProperty("id").GetInt32() == inId && d.GetProperty("value").GetInt32() == 42);
                socket.Event(keyboard, "controllerChanged", d => d.GetProperty("id").GetInt32() == cc.GetProperty("id").GetInt32() && d.GetProperty("value").GetInt32() == 42);

                // Invoking MIDI on the output port reaches the watch on that port, not the input
                // watch.
                Post("/api/bindings/invoke", "{\"name\":\"midiOutputPort.External Synth\",\"value\":{\"channel\":0,\"kind\":\"Controller\",\"controller\":10,\"value\":64}}");
                socket.Event(bindings, "invoked", d => d.GetProperty("id").GetInt32() == outId && d.GetProperty("value").GetInt32() == 64);

                // A value source pushes its changes
                var tempo = socket.Call("POST", "/watch", bindings, "{\"name\":\"global.metronome.tempo\"}").GetProperty("data");
                Assert.Equal(120, tempo.GetProperty("value").GetDouble());
                Post("/api/bindings/invoke", "{\"name\":\"global.metronome.tempo\",\"value\":90}");
                socket.Event(bindings, "invoked", d => d.GetProperty("id").GetInt32() == tempo.GetProperty("id").GetInt32() && d.GetProperty("value").GetDouble() == 90);

                Assert.Equal(200, socket.Call("POST", "/unwatch", bindings, "{\"watchId\":" + inId + "}").GetProperty("status").GetInt32());
                // After the first unwatch the id is gone, so a second unwatch gives 500.
                Assert.Equal(500, socket.Call("POST", "/unwatch", bindings, "{\"watchId\":" + inId + "}").GetProperty("status").GetInt32());
                Post("/api/onscreenKeyboard/injectMidi", "{\"value\":{\"channel\":0,\"kind\":\"Controller\",\"controller\":7,\"value\":43}}");
                // Waiting for the keyboard's event at 43 first shows that the injection was
                // handled; only then does a zero count prove the removed watch stayed silent.
                socket.Event(keyboard, "controllerChanged", d => d.GetProperty("value").GetInt32() == 43);
                Assert.Equal(0, socket.Count(m => m.TryGetProperty("eventName", out var e) && e.GetString() == "invoked" && m.GetProperty("data").GetProperty("id").GetInt32() == inId && m.GetProperty("data").GetProperty("value").GetInt32() == 43));
            }
        }
    }
}
