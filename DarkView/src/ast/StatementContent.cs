/*
 * Literal template text that is written unchanged to the renderer's output.
 */
using System;

namespace DarkView.ast
{
	// Raw content
	class StatementContent : Statement
	{
		string m_str;

		internal StatementContent(Bookmark bmk, String str)
			: base(bmk)
		{
			m_str = str;
		}

		internal override void Dump(int iIndent)
		{
			// Escapes newlines, carriage returns and tabs so each content node dumps on a single
			// line.
			DumpLine(iIndent, "Content: \"{0}\"", m_str.Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"));
		}


		internal override void Render(Renderer renderer)
		{
			// Output the raw string contents
			renderer.Output.Write(m_str);
		}
	}


}
