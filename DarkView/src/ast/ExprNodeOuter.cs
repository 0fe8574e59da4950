/*
 * Evaluates to an Outer object that forwards calls and variable lookups to the renderer at a fixed
 * scope level. Member access on it therefore reaches an enclosing level instead of level 0. Each
 * evaluation creates a new Outer.
 */
namespace DarkView.ast
{
	class ExprNodeOuter : ExprNode
	{
		private int			m_level;

		public ExprNodeOuter(Bookmark bmk, int levels)
			: base(bmk)
		{
			m_level = levels;
		}

		public override object Evaluate(Renderer r)
		{
			return new Outer(r, m_level);
		}

		internal override void Dump(int iIndent)
		{
			DumpLine(iIndent, "Outer object {0}:", m_level);
		}


	}

	class Outer : IDynamic
	{
		private Renderer	m_renderer;
		private int			m_levels;

		public Outer(Renderer r, int levels)
		{
			m_renderer=r;
			m_levels = levels;
		}

		public bool InvokeMethod(string methodName, object[] Params, out object result)
		{
			result = m_renderer.InvokeMethod(methodName, Params, m_levels);
			// Always reports the call as handled, so callers never fall back to reflection on
			// Outer itself. A missing function shows up as whatever the renderer throws.
			return true;
		}

		// Resolve unknown variable
		public bool ResolveVariable(string variable, out object result)
		{
			return m_renderer.Resolve(variable, out result, m_levels);
		}




	}

}
