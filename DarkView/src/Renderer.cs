namespace DarkView
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	/// <summary>
	/// Renders statements into Output and resolves the names expressions use against a stack of
	/// scope objects. Level 0 is the innermost scope; a lookup at level n starts n scopes out and
	/// falls through to the outer ones.
	/// </summary>
	public class Renderer
	{
		private List<object> m_scopes;

		/// <param name="output">Where rendered text is written</param>
		/// <param name="scopes">The scope objects, innermost first</param>
		public Renderer(TextWriter output, params object[] scopes)
		{
			Output = output;
			m_scopes = new List<object>(scopes);
		}

		public TextWriter Output { get; private set; }

		public bool Resolve(string name, out object value, int level)
		{
			for (int i = level; i < m_scopes.Count; i++)
			{
				if (Utils.ResolveVariable(m_scopes[i], name, out value))
					return true;
			}
			value = null;
			return false;
		}

		public object InvokeMethod(string name, object[] args, int level)
		{
			for (int i = level; i < m_scopes.Count; i++)
			{
				object result;
				if (Utils.InvokeMethod(m_scopes[i], name, null, args, out result))
					return result;
			}
			throw new MissingMethodException(string.Format("No function '{0}'", name));
		}
	}
}
