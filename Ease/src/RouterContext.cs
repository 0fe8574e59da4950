using System;
using System.Net;
using System.Threading.Tasks;

namespace Ease
{
    /// <summary>
    /// Per-request routing state: the server, the listener context, parameters and the URL still
    /// left to match, plus whether the response has been closed.
    /// </summary>
    public class RouterContext
    {
		/// <summary>
		/// Snapshot of the two fields a failed routing branch may change, so the caller can roll
		/// them back.
		/// </summary>
		private class State {
			public string Url;
			public TypedData Parameters;
		}

		public RouterContext(Server server, HttpListenerContext ctx)
        {
            HttpServer = server;
            HttpListenerContext = ctx;
			Url = ctx.Request.Url.LocalPath;
			OriginalUrl = ctx.Request.Url.LocalPath;
		}

		/// <summary>
		/// The server that is processing this request
		/// </summary>
		public Server HttpServer { get; private set; }

		/// <summary>
		/// The http listener context for this request
		/// </summary>
		public HttpListenerContext HttpListenerContext { get; private set; }

		/// <summary>
		/// Default storage for custom data - accessible from routing handlers.
		/// Can also be used to pass data from one routing handler to the next
		/// </summary>
		public TypedData Data = new TypedData();

		/// <summary>
		/// Storage for parameters as defined in URL patterns
		/// </summary>
		public TypedData Parameters = new TypedData();

		/// <summary>
		/// The unprocessed URL
		/// </summary>
		public string Url;

		/// <summary>
		/// The original URL for the request
		/// </summary>
		public string OriginalUrl;

		/// <summary>
		/// Exception that was thrown before the last ProcessRequest was called (otherwise null)
		/// </summary>
		public Exception Exception;

		/// <summary>
		/// The response object for the current request being processed
		/// </summary>
		public HttpListenerResponse Response { get { return HttpListenerContext.Response; } }

		/// <summary>
		/// The request object for the current request being processed
		/// </summary>
		public HttpListenerRequest Request { get { return HttpListenerContext.Request; } }

		/// <summary>
		/// Closed flag
		/// </summary>
		private bool _closed;

		/// <summary>
		/// Internal function to return a copy of all the path processing state
		/// </summary>
		/// <returns></returns>
		internal object CaptureState()
        {
            State state = new State();
            // Parameters is stored by reference, not copied; this holds because MatchUrlPattern
            // swaps in a new TypedData instead of changing the existing one.
            state.Parameters = Parameters;
            state.Url = Url;
            return state;
        }

		/// <summary>
		/// Internal function to restore the path processing state
		/// </summary>
		/// <param name="state"></param>
		internal void RestoreState(object state)
        {
            // Throws InvalidCastException if given anything other than an object from
            // CaptureState.
            State i = (State)state;
            Parameters = i.Parameters;
            Url = i.Url;
        }

		/// <summary>
		/// Update state and returns true if the given URL pattern matches the current url.
		/// Note! Only call this function after confirming a match (otherwise partial updates to state may happen)
		/// </summary>
		/// <param name="pattern">URL pattern to match</param>
		/// <returns>True if matched, false otherwise</returns>
		public bool MatchUrlPattern(string pattern)
        {
			// Build new state for matching
			UrlMatch match = UrlPattern.MatchUrlPattern(pattern, Url);
			// On a failed match, Url and Parameters stay exactly as they were.
			if (match == null)
				return false;

            // ok, we got a match, save off the parameters and new url
            if (!match.Parameters.IsEmpty)
            {
                // Copy before merging so that a snapshot taken earlier keeps the old parameters.
                // Merge throws if a name is already present, so a nested pattern cannot reuse a
                // parameter name from an outer one.
                Parameters = new TypedData(Parameters);
                Parameters.Merge(match.Parameters);
            }

			// Update context
			Url = match.UrlRemaining;
			// Url now holds only the unmatched tail; for "/api/users/5" matched by "/api" it
			// becomes "/users/5".
			return true;
        }


		/// <summary>
		/// Returns true if the path is fully consumed
		/// </summary>
		public bool IsUrlFullyConsumed
        {
            // A bare "/" also counts as consumed, so "/api" and "/api/" both end routing.
            get { return string.IsNullOrEmpty(Url) || Url=="/"; }
        }

		/// <summary>
		/// Send a binary response to the client
		/// </summary>
		/// <param name="data">An array of bytes to send to the client</param>
		/// <param name="contentType">The content type for the response</param>
        public void Send(byte[] data, string contentType)
        {
            // The status is always 200. Setting ContentLength64 before writing makes the listener
            // send a fixed length instead of chunking.
            Response.StatusCode = 200;
            Response.ContentType = contentType;
            Response.ContentLength64 = data.Length;
            Response.OutputStream.Write(data, 0, data.Length);
			// Closing ends the response, so no further Send or Redirect may follow on this
			// context.
			Close();
		}

		/// <summary>
		/// Async form of the binary Send with the same rules: status 200, fixed length, closed
		/// afterwards.
		/// </summary>
		public async Task SendAsync(byte[] data, string contentType)
		{
			Response.StatusCode = 200;
			Response.ContentType = contentType;
			Response.ContentLength64 = data.Length;
			await Response.OutputStream.WriteAsync(data, 0, data.Length);
			Close();
		}

		/// <summary>
		/// Send a textual response to the client
		/// </summary>
		/// <param name="data">A string to send to the client</param>
		/// <param name="contentType">The content type for the response</param>
		/// <param name="encoding">The encoding format for the response</param>
        public void Send(string data, string contentType, System.Text.Encoding encoding)
        {
            // The encoding is set on the response and also used to turn the string into bytes, so
            // the two always agree.
            Response.ContentEncoding = encoding;
            Send(encoding.GetBytes(data), contentType);
        }

        public Task SendAsync(string data, string contentType, System.Text.Encoding encoding)
        {
            Response.ContentEncoding = encoding;
            return SendAsync(encoding.GetBytes(data), contentType);
        }

		/// <summary>
		/// Send a textual response to the client
		/// </summary>
		/// <param name="data">A string to send to the client</param>
		/// <param name="contentType">The content type for the response</param>
        public void Send(string data, string contentType = "text/plain")
        {
            Send(data, contentType, System.Text.Encoding.UTF8);
        }

        public Task SendAsync(string data, string contentType = "text/plain")
        {
            return SendAsync(data, contentType, System.Text.Encoding.UTF8);
        }

		/// <summary>
		/// Respond to the client with a HTTP redirect
		/// </summary>
		/// <param name="url">The url to redirect the user to</param>
		/// <param name="maintainQueryString">True to auto add the query string of the current request to the redirect url</param>
        public void Redirect(string url, bool maintainQueryString=false)
        {
			// Already closed?
            if (Closed)
                throw new InvalidOperationException("Response has already been closed");

            // Maintain the query string?
            if (maintainQueryString && !string.IsNullOrEmpty(Request.Url.Query))
            {
                // Request.Url.Query includes its leading '?', so url must not already carry a
                // query string.
                url += Request.Url.Query;
            }

			// Redirecting is not considered an error, so clear the exception object (if there was one)
			Exception = null;

            // Send response
			Response.RedirectLocation = url;
			// 301 is a permanent redirect that browsers may cache.
			Response.StatusCode = 301;
			Response.StatusDescription = "Moved Permanently";
			Close();
		}

		/// <summary>
		/// Check if the response has been closed
		/// </summary>
		public bool Closed
		{
			get { return _closed; }
		}

		/// <summary>
		/// Close this response
		/// </summary>
		public void Close()
        {
			// The flag is set before Response.Close, so Closed is already true even if Close
			// throws.
			_closed = true;
            Response.Close();
        }
    }
}
