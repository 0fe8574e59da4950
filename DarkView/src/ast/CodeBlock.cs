/*
 * Holds statements in the order they were added, and renders and dumps them in that order. The
 * dump wraps the children in braces and indents them one level further.
 */
using System.Collections.Generic;

namespace DarkView.ast
{
	// A sequence of statements
	class CodeBlock : Statement
	{
		private List<Statement> m_statements=new List<Statement>();

		internal CodeBlock(Bookmark bmk)
			: base(bmk)
		{
		}

		internal void AddStatement(Statement statement)
		{
			m_statements.Add(statement);
		}

		internal override void Dump(int iIndent)
		{
			// The braces are doubled because DumpLine passes this text as a Console.WriteLine
			// format string, where a single brace would be read as a placeholder.
			DumpLine(iIndent, "{{");
			foreach (Statement s in m_statements)
				s.Dump(iIndent+1);
			DumpLine(iIndent, "}}");
		}

		internal override void Render(Renderer r)
		{
			foreach (Statement s in m_statements)
				s.Render(r);
		}
	}


}
