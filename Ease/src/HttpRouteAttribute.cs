using System;

namespace Ease
{
	// Attribute for marking methods for http router
	public class HttpRouteAttribute : Attribute
	{
		public HttpRouteAttribute(string route)
		{
			_route = route;
		}

		string _route;
		public string Route
		{
			get => _route;
		}

		/// <summary>
		/// Passed on as runOnMainThread when the route is registered.
		/// </summary>
		public bool RunOnMainThread { get; set; }
	}

}
