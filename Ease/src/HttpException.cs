using System;

namespace Ease
{
    /// <summary>
    /// An exception used to report errors back to the client when using the HttpServer
    /// </summary>
    public class HttpException : Exception
    {
        /// <summary>
        /// Create a new HttpException
        /// </summary>
        /// <param name="httpStatusCode">The HTTP error status code</param>
        public HttpException(int httpStatusCode)
        {
            // No message is passed, so the base Exception supplies its default message.
            this.httpStatusCode = httpStatusCode;
        }

        /// <summary>
        /// Create a new HttpException
        /// </summary>
        /// <param name="httpStatusCode">The HTTP error status code</param>
        public HttpException(System.Net.HttpStatusCode httpStatusCode)
        {
            this.httpStatusCode = (int)httpStatusCode;
        }

        /// <summary>
        /// Create a new HttpException
        /// </summary>
        /// <param name="httpStatusCode">The HTTP error status code</param>
        /// <param name="message">The verbose error message to sent back to the client</param>
        public HttpException(int httpStatusCode, string message) : base(message)
        {
            this.httpStatusCode = httpStatusCode;
        }

        /// <summary>
        /// Create a new HttpException
        /// </summary>
        /// <param name="httpStatusCode">The HTTP error status code</param>
        /// <param name="message">The verbose error message to sent back to the client</param>
        public HttpException(System.Net.HttpStatusCode httpStatusCode, string message) : base(message)
        {
            this.httpStatusCode = (int)httpStatusCode;
        }

        /// <summary>
        /// Create a new HttpException
        /// </summary>
        /// <param name="httpStatusCode">The HTTP error status code</param>
        /// <param name="message">The verbose error message to sent back to the client</param>
		public HttpException(int httpStatusCode, string message, Exception inner) : base(message, inner)
        {
            this.httpStatusCode = httpStatusCode;
        }

		/// <summary>
		/// Create a new HttpException
		/// </summary>
		/// <param name="httpStatusCode">The HTTP error status code</param>
		/// <param name="message">The verbose error message to sent back to the client</param>
		public HttpException(System.Net.HttpStatusCode httpStatusCode, string message, Exception inner) : base(message, inner)
        {
            this.httpStatusCode = (int)httpStatusCode;
        }

        /// <summary>
        /// Set only by the constructors; StatusCode and GetHttpCode both return this same value.
        /// </summary>
        readonly int httpStatusCode;
        /// <summary>
        /// Retrieve the error status code.
        /// </summary>
        public int StatusCode
        {
            // The value is never checked, so codes outside the usual HTTP ranges are kept as
            // given.
            get { return httpStatusCode; } 
        }

		/// <summary>
		/// Retrieve the error status code.
		/// </summary>
		public int GetHttpCode()
		{
			// Mirrors StatusCode for callers that expect a method rather than a property.
			return httpStatusCode;
		}
	}
}
