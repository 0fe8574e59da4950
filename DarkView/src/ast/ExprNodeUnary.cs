/*
 * Applies a unary operator. Logical operators get the operand converted to bool, with undefined
 * names becoming false; other operators get the raw value.
 */
namespace DarkView.ast
{
	class ExprNodeUnary : ExprNode
	{
		public OperatorTypes Op;
		public ExprNode Rhs;

		public ExprNodeUnary(Bookmark bmk, OperatorTypes op, ExprNode rhs)
			: base(bmk)
		{
			Op = op;
			Rhs = rhs;
		}

		public override object Evaluate(Renderer r)
		{
			if (Operators.IsLogicalOp(Op))
			{
				return Operators.unary_operator(Op, Rhs.EvaluateBool(r));
			}
			else
			{
				return Operators.unary_operator(Op, Rhs.Evaluate(r));
			}
		}

		internal override void Dump(int iIndent)
		{
			DumpLine(iIndent, "Unary Operator {0}:", Op.ToString());
			Rhs.Dump(iIndent + 1);
		}


	}


}
