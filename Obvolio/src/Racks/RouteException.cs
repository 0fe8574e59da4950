/*
 * Gathers every failure from a re-route operation into one exception, pairing each inner exception
 * with the object it came from, so ToString can report the shared message followed by a count and
 * one section per failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Obvolio.Racks
{
	public class RouteExceptionInfo
	{
		public object Target; 
		public Exception Exception;
	}

	public class RouteException : Exception
	{
		public RouteException(List<RouteExceptionInfo> exceptions) : base("An error occurred during a re-route operation")
		{
			Exceptions = exceptions;
		}

		public List<RouteExceptionInfo> Exceptions { get; private set; }

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(base.ToString());

			sb.AppendFormat("\n\n{0} inner exceptions:", Exceptions.Count);
			for (int i = 0; i < Exceptions.Count; i++)
			{
				var ex = Exceptions[i];
				// Numbering is one-based, so Exceptions[0] prints as "Inner exception 1".
				sb.AppendFormat("\n\nInner exception {0} with object {1}\n\n", i+1, ex.Target.ToString());
				sb.Append(ex.Exception.ToString());
			}
			return sb.ToString();
		}

	}
}
