using System;
using System.Reflection;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Ease
{
	/// <summary>
	/// Accepts HTTP requests on a background loop, running at most Accepts requests at once, and
	/// turns uncaught exceptions into HTTP error responses.
	/// </summary>
	public class Server
	{
		/// <summary>
		/// The HTTP listener responsible for serving requests
		/// </summary>
		private HttpListener _httpListener;

		/// <summary>
		/// Number of simutaneous requests to accept
		/// </summary>
		public int Accepts { get; set; } = 16;

		/// <summary>
		/// Cancellation token used to break out the main request loop
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource;

		/// <summary>
		/// An event set after the main request loop ends
		/// </summary>
		private ManualResetEventSlim _finishedEvent;

		/// <summary>
		/// Construct a new server object
		/// </summary>
		/// <param name="urlPrefix">URL prefix to be serviced in the form "http://hostname:port/virtual/dir/path/"</param>
		public Server(string urlPrefix=null)
		{
			_httpListener = new HttpListener();
			UrlPrefix = urlPrefix;
		}

		/// <summary>
		/// The url prefix being handled by this server
		/// </summary>
		public string UrlPrefix { get; set; }

		/// <summary>
		/// One or more url prefixes to be serviced by this server (use this instead of UrlPrefix menber)
		/// </summary>
		public string[] UrlPrefixes { get; set; }

		/// <summary>
		/// The underlying http listener object
		/// </summary>
		public HttpListener HttpListener { get { return _httpListener; } }

		/// <summary>
		/// Function called to process and watch for exceptions
		/// </summary>
		public Func<Server, HttpListenerContext, Task> ProcessRequest;

		/// <summary>
		/// Clean exception messages for sending as a status description (strip out newlines etc..)
		/// </summary>
		/// <param name="message"></param>
		/// <returns></returns>
		public static string CleanExceptionMessage(string message)
		{
			// Status descriptions go out as a single header line, so CR is removed and LF becomes
			// a space. A null message throws here.
			return message.Replace("\r", "").Replace("\n", " ");
		}

		/// <summary>
		/// Start the server
		/// </summary>
		public void Start()
		{
			// Check not already started
			if (_httpListener.IsListening)
				throw new InvalidOperationException("Already started");

			// Setup url prefixes
			if (UrlPrefixes != null)
			{
				// UrlPrefixes wins over UrlPrefix. If both are null, prefixes already added
				// through HttpListener are kept.
				_httpListener.Prefixes.Clear();
				foreach (var i in UrlPrefixes)
				{
					_httpListener.Prefixes.Add(i);
				}
			}
			else if (UrlPrefix != null)
			{
				_httpListener.Prefixes.Clear();
				_httpListener.Prefixes.Add(UrlPrefix);
			}

			// Setup cancellation token
			_cancellationTokenSource = new CancellationTokenSource();

			// Setup end wait handle
			_finishedEvent = new ManualResetEventSlim();

			// Remember requested main-thread dispatch contexts
			MainSynchronizationContext = SynchronizationContext.Current;
			// Falls back to the default scheduler when Start is called on a thread with no
			// SynchronizationContext, such as a console or thread-pool thread.
			MainTaskScheduler = MainSynchronizationContext != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default;

			// Create a pool of semaphores
			SemaphoreSlim sem = new SemaphoreSlim(Accepts, Accepts);

			// Start listening
			try
			{
				_httpListener.Start();
			}
			catch
			{
				// The listener is not listening yet, so Stop returns at once; the original error
				// is then rethrown.
				Stop();
				throw;
			}

			// Start background thread to accept requests
			Task.Run(() =>
			{
				try
				{
					while (true)
                    {
						// Wait for a request to be allowed
						sem.Wait(_cancellationTokenSource.Token);

						// Accept the next request
						_httpListener.GetContextAsync().ContinueWith(async (t) =>
						{
							// Allow another accept
							sem.Release();

							// The slot is released once accept finishes, not once the request is
							// handled, so Accepts limits outstanding accepts rather than
							// concurrent handlers. A failed accept makes this await throw outside
							// the try below.
							var ctx = await t;
							try
                            {
								await OnProcessRequest(ctx);
                            }
							catch (HttpException x)
                            {
								// HttpException carries its own status code. Handlers use it for
								// errors such as 400.
								ctx.Response.StatusCode = x.GetHttpCode();
								ctx.Response.StatusDescription = CleanExceptionMessage(x.Message);
								ctx.Response.Close();
							}
							catch (TargetInvocationException x)
                            {
								// Unwrap the real exception
								var inner = x.InnerException;

								// Handlers called by reflection arrive wrapped, so the inner
								// exception decides the status code.
								if (x.InnerException is HttpException)
                                {
									var httpEx = x.InnerException as HttpException;
									ctx.Response.StatusCode = httpEx.GetHttpCode();
									ctx.Response.StatusDescription = CleanExceptionMessage(httpEx.Message);
									ctx.Response.Close();
                                }
                                else
                                {
									ctx.Response.StatusCode = 500;
									ctx.Response.StatusDescription = "Internal Server Error - " + CleanExceptionMessage(inner.Message);
									ctx.Response.Close();
								}
							}
							catch (Exception x)
							{
								ctx.Response.StatusCode = 500;
								ctx.Response.StatusDescription = "Internal Server Error - " + CleanExceptionMessage(x.Message);
								ctx.Response.Close();
							}
						});

					}
				}
				catch (OperationCanceledException)
				{
					// Ignore
				}
				finally
				{
					// Stop listening so we can no longer accept requests
					_httpListener.Stop();

					// Notify completion
					_finishedEvent.Set();
				}

			});
		}

		/// <summary>
		/// Stop the server
		/// </summary>
		public void Stop()
		{
			// Not started?
			if (!_httpListener.IsListening)
				return;

			// Cancel the background loop
			_cancellationTokenSource.Cancel();

			// Wait for end
			_finishedEvent.Wait();

			// Clean up objects
			_finishedEvent.Dispose();
			// The token source is not cleared or disposed here, so CancellationToken can still be
			// read after Stop.
			_finishedEvent = null;
		}

		/// <summary>
		/// A cancellation token that is cancelled when the server is being shutdown
		/// </summary>
		public CancellationToken CancellationToken => _cancellationTokenSource.Token;

		/// <summary>
		/// The main synchronization context
		/// </summary>
		public SynchronizationContext MainSynchronizationContext { get; set; }

		/// <summary>
		/// The main task scheduler
		/// </summary>
		public TaskScheduler MainTaskScheduler { get; set; }

		/// <summary>
		/// Called when a request comes in and uses the ProcessRequest delegate if set
		/// </summary>
		/// <param name="context">The http context object for the request</param>
		protected virtual async Task OnProcessRequest(HttpListenerContext context)
		{
			// With no ProcessRequest set, the request is never answered or closed.
			if (ProcessRequest != null)
			{
				await ProcessRequest(this, context);
			}
		}
	}
}
