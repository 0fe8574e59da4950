using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Ease
{
	/// <summary>
	/// Base class for all web socket connections
	/// </summary>
	public class WebSocketConnection
	{
		/// <summary>
		/// Initialize the connection
		/// </summary>
		/// <param name="handler">The handler creating this connection</param>
		/// <param name="context">The context of the initial http connection</param>
		internal void Init(WebSocketHandler handler, RouterContext context)
		{
			_handler = handler;
			_context = context;
			_closeTokenSource = new CancellationTokenSource();
			// Either an explicit Close or server shutdown cancels pending receives and sends.
			_cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_closeTokenSource.Token, context.HttpServer.CancellationToken);
			_finishedEvent = new ManualResetEventSlim();
			_sendEvent = new AutoResetEvent(false);
		}

		/// <summary>
		/// The web socket handler creating this connection
		/// </summary>
		public WebSocketHandler Handler { get { return _handler; } }

		/// <summary>
		/// The http routing context for the initial connection
		/// </summary>
		public RouterContext Context { get { return _context; } }

		/// <summary>
		/// The web socket itself
		/// </summary>
		public WebSocket WebSocket { get { return _webSocket; } }

		/// <summary>
		/// The HttpListenerWebSocketContext providing access to the web socket
		/// </summary>
		public HttpListenerWebSocketContext WebSocketContext { get { return _webSocketContext; } }

		/// <summary>
		/// The async processing function for the connection
		/// </summary>
		/// <returns></returns>
		public async Task Process()
		{
			// Accept context
			_webSocketContext = await _context.HttpListenerContext.AcceptWebSocketAsync(null);
			// If the accept fails, the exception leaves before the try, so the connection is never
			// registered and no thread is started.
			_webSocket = _webSocketContext.WebSocket;

			try
			{
				// Start the send thread
				_sendThread = new Thread(SendThreadProc);
				// Sends run on their own thread, so Send can be called from any thread without
				// awaiting.
				_sendThread.Start();

				// Notify opened
				await OnOpened();

				// Register the client
				_handler.RegisterConnection(this);

				// Process web socket messages
				var receiveBuffer = new byte[_handler.ReceiveBufferSize];
				var messageBuffer = new List<byte>();
				while (_webSocket.State == WebSocketState.Open)
				{
					var result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), _cancellationTokenSource.Token);
					switch (result.MessageType)
					{
						case WebSocketMessageType.Close:
							await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
							break;

						case WebSocketMessageType.Binary:
							// Pieces are collected until EndOfMessage, so the handler gets the
							// whole message in an array of its own. All pieces of a message are of
							// one type, so one buffer serves both kinds.
							messageBuffer.AddRange(new ArraySegment<byte>(receiveBuffer, 0, result.Count));
							if (result.EndOfMessage)
							{
								await OnReceiveBinary(new ArraySegment<byte>(messageBuffer.ToArray()));
								messageBuffer.Clear();
							}
							break;

						case WebSocketMessageType.Text:
							messageBuffer.AddRange(new ArraySegment<byte>(receiveBuffer, 0, result.Count));
							if (result.EndOfMessage)
							{
								await OnReceiveText(Encoding.UTF8.GetString(messageBuffer.ToArray()));
								messageBuffer.Clear();
							}
							break;
					}
				}
			}
			catch (OperationCanceledException)
			{
				// Ignore - these are expected errors
			}
			finally
			{
				// Remove from active list
				_handler.RevokeConnection(this);

				// Stop send thread
				_sendThreadStopFlag = true;
				_sendEvent.Set();
				// The send thread is joined before cleanup so it never touches a disposed socket
				// or a cleared queue.
				_sendThread.Join();

				// Notify closed
				await OnClosed();

				// Clean up
				if (_webSocket!=null)
					_webSocket.Dispose();
				_cancellationTokenSource.Dispose();
				_cancellationTokenSource = null;
				_closeTokenSource.Dispose();
				_closeTokenSource = null;
				// The socket has already been disposed above; disposing a WebSocket a second time
				// is a no-op.
				_webSocket.Dispose();
				_webSocket = null;
				_webSocketContext = null;
				_context = null;
				_handler = null;
				_sendThread = null;
				_sendEvent = null;
				// After this, Send silently drops messages because the queue is null.
				_sendQueue = null;

				// Notify finished
				_finishedEvent.Set();
			}
		}

		/// <summary>
		/// Queue a string to send to the client
		/// </summary>
		/// <param name="value"></param>
		public void Send(string value)
		{
			if (_sendQueue != null)
			{
				_sendQueue.Enqueue(value);
				_sendEvent.Set();
			}

		}

		/// <summary>
		/// Dedicated thread function for sending data back to the client
		/// </summary>
		private void SendThreadProc()
		{
			// Runs synchronously on a dedicated thread, so Join in Process waits until the loop
			// has ended. Exceptions other than the two caught below are unhandled on this thread.
			try
			{
				while (true)
				{
					// AutoResetEvent: several Sends before a wake-up merge into one signal, so the
					// inner loop drains the whole queue.
					_sendEvent.WaitOne();
					if (_sendThreadStopFlag)
						break;

					while (_sendQueue.TryDequeue(out var data))
					{
						var encoded = Encoding.UTF8.GetBytes(data);
						_webSocket.SendAsync(new ArraySegment<byte>(encoded), WebSocketMessageType.Text, true, _cancellationTokenSource.Token).GetAwaiter().GetResult();
					}
				}
			}
			catch (OperationCanceledException)
			{
				// Ignore - this is expected errors
			}
            catch (WebSocketException)
            {
				// Ignore - this is expected when the other end disconnects unexpectedly
			}
		}



		/// <summary>
		/// Close the connection to the client
		/// </summary>
		public void Close()
		{
			// Start close
			_webSocket?.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);

			// Cancel tasks
			_closeTokenSource?.Cancel();
		}

		/// <summary>
		/// Override to handle"opened" event
		/// </summary>
		/// <returns></returns>
		protected virtual Task OnOpened() { return Task.CompletedTask; }

		/// <summary>
		/// Override to handle "closed" event
		/// </summary>
		/// <returns></returns>
		protected virtual Task OnClosed() { return Task.CompletedTask; }

		/// <summary>
		/// Override to handle incoming data (just binary data)
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		protected virtual Task OnReceiveBinary(ArraySegment<byte> data) { return Task.CompletedTask; }


		/// <summary>
		/// Override to handle incoming data (just text)
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		protected virtual Task OnReceiveText(string text) { return Task.CompletedTask; }


		/// <summary>
		/// The web socket handler creating this connection
		/// </summary>
		private WebSocketHandler _handler;

		/// <summary>
		/// The http routing context for the initial connection
		/// </summary>
		private RouterContext _context;

		/// <summary>
		/// The underlying web socket
		/// </summary>
		private WebSocket _webSocket;

		/// <summary>
		/// The web socket context object
		/// </summary>
		private HttpListenerWebSocketContext _webSocketContext;

		/// <summary>
		/// Cancellation token used to end processing when connection is closed by the client
		/// </summary>
		private CancellationTokenSource _closeTokenSource;

		/// <summary>
		/// Cancellation token used to end processing when connection is closed by the server
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource;

		/// <summary>
		/// An event set when all processing is done
		/// </summary>
		private ManualResetEventSlim _finishedEvent;

		/// <summary>
		/// An event set when data is ready to send back to the client
		/// </summary>
		private AutoResetEvent _sendEvent;

		/// <summary>
		/// A background thread used to send response data
		/// </summary>
		private Thread _sendThread;
        /// <summary>
        /// Checked only after a wake-up, so Process must Set the event after raising this flag.
        /// </summary>
        private bool _sendThreadStopFlag;

		/// <summary>
		/// Thread safe queue used for sending data back to the client
		/// </summary>
		private ConcurrentQueue<string> _sendQueue = new ConcurrentQueue<string>();
	}

    /// <summary>
    /// Base class for all web socket request handlers
    /// </summary>
    /// <typeparam name="T">The type of the web socket connection class</typeparam>
    public class WebSocketHandler<T> : WebSocketHandler where T:WebSocketConnection, new()
    {
		/// <summary>
		/// Backs the connection instance factory
		/// </summary>
		/// <returns></returns>
        protected override WebSocketConnection OnCreateConnectionInstance()
        {
            // Each request gets a new connection object through the parameterless constructor that
            // the new() constraint requires.
            return new T();
        }
    }


    /// <summary>
    /// Base class for all web socket request handlers
    /// </summary>
	public abstract class WebSocketHandler : IHttpRouterRequestHandler
	{
		/// <summary>
		/// An override method to create new instances of the class that handles web socket connections
		/// </summary>
		/// <returns></returns>
        protected abstract WebSocketConnection OnCreateConnectionInstance();

		/// <summary>
		/// Gets or sets the buffer size for receiving data
		/// </summary>
		public int ReceiveBufferSize { get; set; } = 4096;

		/// <summary>
		/// All the currently active web socket connections
		/// </summary>
		private List<WebSocketConnection> _allConnections = new List<WebSocketConnection>();

		/// <summary>
		/// Flag to indicate whether the web-socket server is accepting connections
		/// </summary>
		private bool _enabled = true;

		/// <summary>
		/// Gets or set a flag to indicate whether the server is accepting connections.
		/// Setting to false immediately closes all existing connections.
		/// </summary>
		public bool Enabled
        {
			// Reads and writes of _enabled take no lock.
			get
            {
				return _enabled;
            }
			set
            {
				_enabled = value;
				// Only existing connections are closed. New requests are refused in ProcessRequest
				// while disabled.
				if (!_enabled)
					CloseAllConnections();
            }
        }

		/// <summary>
		/// A thread safe copy of the list of connections
		/// </summary>
		public List<WebSocketConnection> AllConnections
        {
            // The lock is held only while copying, so callers can iterate the copy while
            // connections come and go.
            get { lock (_allConnections) {
                    return _allConnections.ToList();
                }
            }
        }

        bool IHttpRouterRequestHandler.IsEnabled()
        {
			return _enabled;
        }

		/// <summary>
		/// Close all connections to the server
		/// </summary>
		private void CloseAllConnections()
        {
			// Close all connections
			var allConnections = AllConnections.ToArray();
			foreach (var i in allConnections)
			{
				i.Close();
			}
		}

		/// <summary>
		/// Keep track of active connections
		/// </summary>
		/// <param name="connection"></param>
		internal void RegisterConnection(WebSocketConnection connection)
        {
            lock (_allConnections)
            {
                _allConnections.Add(connection);
            }
        }

		/// <summary>
		/// Keep track of active connections
		/// </summary>
		/// <param name="connection"></param>
		internal void RevokeConnection(WebSocketConnection connection)
        {
            lock (_allConnections)
            {
                _allConnections.Remove(connection);
            }
        }

		/// <summary>
		/// Process web-socket requests
		/// </summary>
		/// <param name="ctx">The routing context for the request</param>
		public async Task ProcessRequest(RouterContext ctx)
        {
			// Requested a web-socket?
			if (!ctx.Request.IsWebSocketRequest)
            {
				// HttpException turns into a 400 response through the server's exception handling.
				throw new HttpException(400, "Bad Request - expected web socket request");
            }

			if (!_enabled)
				throw new HttpException(400, "Server closing");


			// Create new connection object
			WebSocketConnection connection = OnCreateConnectionInstance();

			// Initialize it
			connection.Init(this, ctx);

			// Then process it
			await connection.Process();
		}
    }
}
