/*
 * Holds a constant parsed from the template and returns that same value on every evaluation.
 */
namespace DarkView.ast
{
	class ExprNodeLiteral : ExprNode
	{
		/// <summary>
		/// Returned as is, so a mutable object here is shared by every evaluation.
		/// </summary>
		public object Value;

		public ExprNodeLiteral(Bookmark bmk, object value)
			: base(bmk)
		{
			Value = value;
		}

		public override object Evaluate(Renderer r)
		{
			return Value;
		}

		internal override void Dump(int iIndent)
		{
			DumpLine(iIndent, "Literal: {0}", Value.ToString());
		}
	}

}
