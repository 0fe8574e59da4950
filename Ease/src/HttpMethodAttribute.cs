/*
 * Attributes that attach an HTTP method name to a method. Each subclass fixes the name it passes
 * to the base constructor, and Method returns that string as stored.
 */
using System;

namespace Ease
{
	// Attribute for marking methods for routing using the HttpMethod prefix
	public class HttpMethodAttribute : Attribute
	{
		/// <summary>
		/// The string is kept exactly as given, with no case change or check.
		/// </summary>
		public HttpMethodAttribute(string method)
		{
			_method = method;
		}

		string _method;
		public string Method
		{
			get => _method;
		}
	}
	public class HttpGetAttribute : HttpMethodAttribute
	{
		public HttpGetAttribute() : base("GET")
		{ }
	}
	public class HttpPutAttribute : HttpMethodAttribute
	{
		public HttpPutAttribute() : base("PUT")
		{ }
	}
	public class HttpPostAttribute : HttpMethodAttribute
	{
		public HttpPostAttribute() : base("POST")
		{ }
	}
	public class HttpDeleteAttribute : HttpMethodAttribute
	{
		public HttpDeleteAttribute() : base("DELETE")
		{ }
	}
}
