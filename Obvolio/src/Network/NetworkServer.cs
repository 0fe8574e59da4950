/*
 * Hosts the HTTP server and the JSON-over-WebSocket API. Each request is first matched against the
 * registered REST end points, which are checked in registration order. A request with no match
 * falls through to a router holding the socket API, image lookups, web folders, song files and
 * 404/exception handlers. The socket API is enabled only while the engine is started.
 * SocketConnection keeps opened end point instances by id across messages, so a client can open an
 * end point, send it further requests and close it. Both paths create a fresh handler per request
 * or open, and they share the end point list through FindEndPoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Topten.JsonKit;
using Ease;
using System.IO;
using System.Net;
using Obvolio.Core;
using Topten.GuiKit;

namespace Obvolio.Network
{
    public class NetworkServer
    {
        public static NetworkServer Instance;

        public NetworkServer(ObvolioApp application)
        {
            // Socket connections reach this instance through the application rather than this
            // static.
            Instance = this;

            _application = application;
            // Both paths serialize end point responses with this JsonKit formatter.
            JsonExtensions.Serializer = (o) => Json.Format(o, JsonOptions.None);

            this.RegisterEndPointHandler<CommandsEndPointHandler>("/api/commands");
			this.RegisterEndPointHandler<KeyRangesEndPointHandler>("/api/keyranges");
            this.RegisterEndPointHandler<SetListEndPointHandler>("/api/setlist");
            this.RegisterEndPointHandler<ShowNotesEndPointHandler>("/api/shownotes");
            this.RegisterEndPointHandler<SongStatesEndPointHandler>("/api/songstates");
            this.RegisterEndPointHandler<VariablesEndPointHandler>("/api/variables");
            this.RegisterEndPointHandler<BindingsEndPointHandler>("/api/bindings");
            this.RegisterEndPointHandler<SongEndPointHandler>("/api/song");
            this.RegisterEndPointHandler<TransportEndPointHandler>("/api/transport");
            this.RegisterEndPointHandler<ApplicationEndPointHandler>("/api/application");
            this.RegisterEndPointHandler<OnscreenKeyboardEndPointHandler>("/api/onscreenKeyboard");
            // This is the only end point registered as usable without the engine running. Every
            // other one answers 503 until the engine starts.
            this.RegisterEndPointHandler<EngineEndPointHandler>("/api/engine", false);
        }

        internal TaskScheduler UITaskScheduler
        {
            get { return _server.MainTaskScheduler; }
        }

        [Json("enabled")]
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled=value; }
        }

        [Json("prefixes")]
        public string[] Prefixes
        {
            get { return _prefixes; }
            set { _prefixes=value; }
        }

        bool _startRequested;
        bool _enabled;
        /// <summary>
        /// This is the default prefix, which listens on port 35007 on all host names. Start also
        /// falls back to it when the list is null or empty.
        /// </summary>
        string[] _prefixes = new string[] { "http://+:35007/" };
        Server _server;
        ObvolioApp _application;
        Router _router;
        WebSocketHandler<SocketConnection> _socketHandler;

        public void Start()
        {
            // Check edition
            if (!Edition.Has(Feature.NetworkRemote) && CoreEngine.IsNetworkSupported)
            {
                // If the edition check fails, the call returns before _startRequested is set, so
                // it leaves no trace.
                return;
            }

            // Remember start requested even if we don't start yet because the engine
            // hasn't been setup
            _startRequested = true;

            // Already started?
            if (_server != null)
            {
                // Repeated Start calls after a successful start have no effect.
                return;
            }

            // Not enabled?
            if (!_enabled)
                return;

            // Start server
            _router = new Ease.Router();

            // Add socket API
            _router.Mount("/api/socket/", _socketHandler = new WebSocketHandler<SocketConnection>()
            {
                Enabled = ObvolioApp.Instance.Environment.IsStarted
            });

            // Add gateway only handlers
            _router.Mount("/api/images/", new ImageHandler());

            // Find web folders
            foreach (var resource in _application.EnumerateResources("*.webfolder"))
            {
                // The "Root" resource is mounted at the site root. Any other key becomes a
                // subfolder, e.g. key "remote" mounts at "/remote/".
                var routePath = resource.Key == "Root" ? "/" : "/" + resource.Key + "/";
                if (Directory.Exists(resource.Value))
                {
                    // A folder on disk gets the provider that can build files with scripts.
                    // Anything else is opened as a zip archive.
                    _router.Mount(routePath, new FileSystemHandler(new FileSystemProviderWithMake(resource.Value)));
                }
                else
                {
                    _router.Mount(routePath, new FileSystemHandler(new ZipFileSystemProvider(resource.Value)));
                }
            }

            // Add songs folder
            if (Directory.Exists(_application.SongsFolder))
                _router.Mount("/files/", new FileSystemHandler(_application.SongsFolder));

            // Fallback 404 handling
            _router.Use(Router.Handle404);
            _router.Use(Router.HandleException);

            try
            {
                // Create server
                _server = new Server();
                if (_prefixes!=null && _prefixes.Length>0)
                {
                    _server.UrlPrefixes = _prefixes;
                }
                else
                {
                    _server.UrlPrefix = "http://+:35007/";
                }

                _server.ProcessRequest = this.OnHandleProcessRequest;
                _server.Start();
            }
            catch (Exception x)
            {
                string message = "";
                if (_prefixes!=null)
                {
                    message = string.Format(Translation.T("\n\nUsing prefixes: {0}"), string.Join(", ", _prefixes));
                }
                Log.Exception("Failed to start network server. " + message, x);
                // Clearing _server lets a later Start call try again instead of returning early as
                // if already running.
                _server = null;
                ObvolioApp.Instance.ShowError(string.Format(Translation.T("Failed to start network server - {0}{1}"), x.Message, message));
            }

            // This subscription is made even when the server failed to start.
            ObvolioApp.Instance.Environment.StartedStateChange += OnEngineStartStop;
        }

        public void Stop()
        {
            // Remember it's no longer wanted
            _startRequested = false;

            // Not started?
            if (_server==null)
                return;

            // Disable socket API
            _socketHandler.Enabled = false;

            // Stop it
            _server.Stop();
            _server = null;
        }

        void OnEngineStartStop()
        {
            // Enable socket API when engine running
            _socketHandler.Enabled = ObvolioApp.Instance.Environment.IsStarted;
        }

        /// <summary>
        /// REST end points take priority over the router. A URL that matches a registered end point
        /// never reaches the web folders or the 404 handler.
        /// </summary>
        Task OnHandleProcessRequest(Server server, HttpListenerContext ctx)
        {
            // Find matching endpoint
            var urlMatch = FindEndPoint(ctx.Request.Url.LocalPath, out EndPointInfo epi);
            if (urlMatch != null)
            {
                // Throwing here answers 503 Service Unavailable while the engine is stopped.
                if (epi.requiresEngine && !ObvolioApp.Instance.Environment.IsStarted)
                {
                    throw new HttpException(HttpStatusCode.ServiceUnavailable, "This end point is only available when Obvolio's audio engine is running");
                }

                // Yep, find end point and process
                var endpoint = (EndPointHandler)Activator.CreateInstance(epi.handlerType);
                // A null connection marks this as a plain HTTP request rather than a socket one.
                // Only the part of the URL after the matched pattern is passed on.
                endpoint.Init(null, urlMatch);
                return endpoint.ProcessRestRequest(server, ctx, urlMatch.UrlRemaining);
            }


            // Normal process
            return _router.ProcessRequest(server, ctx);
        }

        public void RegisterEndPointHandler<T>(string url, bool requiresEngine=true) where T : EndPointHandler
        {
            // Registrations are appended, and FindEndPoint returns the first pattern that matches,
            // so earlier URLs win on overlap.
            _endPoints.Add(new EndPointInfo()
            {
                url = url,
                handlerType = typeof(T),
                requiresEngine = requiresEngine
            });
        }

        internal class EndPointInfo
        {
            public string url;
            public Type handlerType;
            public bool requiresEngine;
        }

        List<EndPointInfo> _endPoints = new List<EndPointInfo>();

        /// <summary>
        /// Returns null, with epi set to null, when no registered pattern matches. Both the HTTP
        /// and socket paths rely on this to report a miss.
        /// </summary>
        internal UrlMatch FindEndPoint(string url, out EndPointInfo epi)
        {
            foreach (var p in _endPoints)
            {
                var result = UrlPattern.MatchUrlPattern(p.url, url);
                if (result != null)
                {
                    epi = p;
                    return result;
                }
            }

            epi = null;
            return null;
        }
    }

    public class IncomingMessage
    {
        /// <summary>
        /// This is the request id, which is echoed in the response. Zero means the sender expects
        /// no reply, except for error replies.
        /// </summary>
        [Json("rid")]
        public int rid;
        [Json("ep")]
        public string ep;
        /// <summary>
        /// This is the id of an already opened end point instance. Zero means the message targets a
        /// new instance named by ep.
        /// </summary>
        [Json("epid")]
        public int epid;
        [Json("data")]
        public Dictionary<string,object> data;
        [Json("method")]
        public string method;
    }

    class SocketConnection : WebSocketConnection
    {
        int _nextEndPointId = 1;
        /// <summary>
        /// Holds the instances opened on this connection, keyed by the id sent back in the OPEN
        /// response. OnClosed notifies every instance and empties the map.
        /// </summary>
        Dictionary<int, EndPointHandler> _endPointIdMap = new Dictionary<int, EndPointHandler>();

        protected override async Task OnClosed()
        {
            foreach (var i in _endPointIdMap.Values)
            {
                await i.OnSocketClosed();
            }
            _endPointIdMap.Clear();
        }

        async Task<object> dispatchEndPointRequest(IncomingMessage message)
        {
            EndPointHandler handler;

            if (string.IsNullOrEmpty(message.method))
                throw new HttpException(400, "Invalid request: 'method' is missing");

            // Normalize method name
            message.method = message.method.ToUpperInvariant();

            if (message.epid != 0)
            {
                // Process an existing end point instance
                if (!_endPointIdMap.TryGetValue(message.epid, out handler))
                    throw new HttpException(400, $"Invalid request: unknown 'epid': {message.epid} ");

                // OPEN is rejected for an existing instance, and CLOSE is rejected for a new one,
                // so every stored instance is opened exactly once.
                if (message.method=="OPEN")
                    throw new HttpException(400, "Invalid request: 'open' is not a valid action for an already open end point'");
            }
            else
            {
                // New end point instance required
                if (string.IsNullOrEmpty(message.ep))
                    throw new HttpException(400, "Malformed request: neither 'ep' nor 'epid' present in request");

                if (message.method=="CLOSE")
                    throw new HttpException(400, "Invalid request: 'close' is not a valid action for an unopened end point'");

                // A non-OPEN message with no epid creates a throwaway instance that answers once
                // and is not kept in the map.
                var urlMatch = ObvolioApp.Instance.NetworkServer.FindEndPoint(message.ep, out var epi);
                if (urlMatch == null)
                {
                    throw new HttpException(404, "Invalid request: end point not found '" + message.ep + "'");
                }

                handler = (EndPointHandler)Activator.CreateInstance(epi.handlerType);
                handler.Init(this, urlMatch);
                // After this, ep holds only the part of the URL left after the end point pattern,
                // for the handler to route on.
                message.ep=urlMatch.UrlRemaining;
            }

            // Do it
            var response = await handler.ProcessSocketMessage(message);

            // Add or remove end point instance to map
            switch (message.method)
            {
                case "OPEN":
                    // The epid is read after ProcessSocketMessage has run, so the handler has had
                    // the chance to take an id from AllocateEPID.
                    var responseData = new
                    {
                        status = 200,
                        statusDescription = "OK",
                        rid = message.rid,
                        epid = handler.epid,
                        data = response
                    };
                    // Dictionary.Add throws on a repeated epid, and that exception reaches the
                    // general catch in OnReceiveText as a 500 error.
                    _endPointIdMap.Add(responseData.epid, handler);
                    return responseData;

                case "CLOSE":
                    _endPointIdMap.Remove(message.epid);
                    break;
            }

            return new
            {
                status = 200,
                statusDescription = "OK",
                rid = message.rid,
                data = response
            };
        }


        internal int AllocateEPID()
        {
            // Ids start at 1 and increase for each allocation, so 0 is never issued and keeps its
            // meaning of "no instance".
            return _nextEndPointId++;
        }

        private void SendErrorResponse(int rid, int status, string statusDescription)
        {
            // When rid is zero there is nothing to correlate, so the reply carries only the
            // status.
            if (rid != 0)
            {
                this.SendJson(new
                {
                    status=status,
                    statusDescription= Server.CleanExceptionMessage(statusDescription),
                    rid=rid
                }
                );
            }
            else
            {
                this.SendJson(new
                {
                    status = status,
                    statusDescription = Server.CleanExceptionMessage(statusDescription)
                }
                );
            }

        }

        protected override async Task OnReceiveText(string text)
        {
            // The message stays null if parsing fails, so an error for unparseable text is sent
            // with no rid.
            IncomingMessage message = null;

            try
            {
                // Deserialize message
                message = Json.Parse<IncomingMessage>(text);

                // Process it
                var responseMessage = await dispatchEndPointRequest(message);

                // Send the response
                if (message.rid!=0)
                    this.SendJson(responseMessage);
            }
            catch (HttpException x)
            {
                SendErrorResponse(message==null ? 0 : message.rid, x.GetHttpCode(), x.Message);
            }
            catch (System.Reflection.TargetInvocationException x)
            {
                // TargetInvocationExceptions are thrown when we use reflection to call
                // an EndPoint handler method
                // Unpack the actual exception:
                //  - if the inner exception is HttpException, return it's status code
                //  - otherwise, report an internal server error

                var inner = x.InnerException as HttpException;
                // An HttpException thrown inside a handler method keeps its own status code. Any
                // other inner exception becomes a 500 error and, unlike the general catch, is not
                // logged.
                if (inner != null)
                {
                    SendErrorResponse(message == null ? 0 : message.rid, inner.GetHttpCode(), inner.Message);
                    return;
                }

                SendErrorResponse(message == null ? 0 : message.rid, 500, "Internal Server Error - " + x.InnerException.Message);
            }
            catch (Exception x)
            {
                // Log internal server errors!
                Log.Exception("Internal Server Error", x);

                SendErrorResponse(message==null ? 0 : message.rid, 500, "Internal Server Error - " + x.Message);
            }
        }


    }
}
