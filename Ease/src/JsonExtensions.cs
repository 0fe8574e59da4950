using System;
using System.Threading.Tasks;

namespace Ease
{
	//
	// Ease.NET JSON extensions to the RouterContext and WebSocketConnection classes
	//

	public static class JsonExtensions
	{
		// A pluggable Json serializer
        public static Func<object, string> Serializer;

		/// <summary>
		/// Serialize an object and send it to the client as JSON
		/// </summary>
		/// <param name="ctx">This RouterContext instance</param>
		/// <param name="o">The object to send</param>
		public static void SendJson(this RouterContext ctx, object o)
        {
			// Send raw JSON directly
			if (o is string)
            {
				// A string is assumed to be JSON already and is sent without serialization or
				// checking.
				ctx.Send(o as string, "text/json");
				return;
            }

            // Invoke serializer
            if (Serializer == null)
            {
                // The serializer must be assigned before any non-string object is sent; it is
                // shared by every caller.
                throw new InvalidOperationException("Can't serialize JSON obejct - JsonExtensions.Serializer not set");
            }
            ctx.Send(Serializer(o), "text/json");
        }


		/// <summary>
		/// Serialize an object and send it to the client as JSON
		/// </summary>
		/// <param name="ctx">This RouterContext instance</param>
		/// <param name="o">The object to send</param>
		public static Task SendJsonAsync(this RouterContext ctx, object o)
		{
			// Send raw JSON directly
			if (o is string)
			{
				// Returns the send task directly, so the method needs no async state machine.
				return ctx.SendAsync(o as string, "text/json");
			}

			// Invoke serializer
			if (Serializer == null)
			{
				throw new InvalidOperationException("Can't serialize JSON obejct - JsonExtensions.Serializer not set");
			}
			return ctx.SendAsync(Serializer(o), "text/json");
		}

        public static void SendJson(this WebSocketConnection conn, object o)
        {
			// Send raw JSON directly
			if (o is string)
            {
				// Same string shortcut as the RouterContext overloads; no content type applies to
				// a socket message.
				conn.Send(o as string);
				return;
            }

            // Invoke serializer
            if (Serializer == null)
            {
                throw new InvalidOperationException("Can't serialize JSON obejct - JsonExtensions.Serializer not set");
            }
            conn.Send(Serializer(o));
        }
	}
}
