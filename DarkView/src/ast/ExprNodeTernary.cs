/*
 * Evaluates only the branch the condition selects, so the other branch's errors and side effects
 * never happen.
 */
namespace DarkView.ast
{
	class ExprNodeTernary : ExprNode
	{
		public ExprNode Condition;
		public ExprNode TrueValue;
		public ExprNode FalseValue;

		public ExprNodeTernary(Bookmark bmk, ExprNode condition, ExprNode t, ExprNode f)
			: base(bmk)
		{
			Condition = condition;
			TrueValue = t;
			FalseValue = f;

		}

		public override object Evaluate(Renderer r)
		{
			// Uses BoolFromObject truthiness; a condition that names something undefined selects
			// FalseValue.
			if(Condition.EvaluateBool(r))
			{
				return TrueValue.Evaluate(r);
			}
			else
			{
				return FalseValue.Evaluate(r);
			}
		}

		internal override void Dump(int iIndent)
		{
			DumpLine(iIndent, "TernaryOperator:");
			Condition.Dump(iIndent+1);
			TrueValue.Dump(iIndent+1);
			FalseValue.Dump(iIndent+1);
		}
	}

}
