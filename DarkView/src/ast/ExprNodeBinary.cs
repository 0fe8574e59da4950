/*
 * Evaluates a two-operand expression. && and || short-circuit and return a bool. Other logical
 * operators get both operands converted to bool first, and all other operators get both raw
 * values, left operand first.
 */
namespace DarkView.ast
{
	class ExprNodeBinary : ExprNode
	{
		public OperatorTypes Op;
		public ExprNode Lhs;
		public ExprNode Rhs;

		public ExprNodeBinary(Bookmark bmk, OperatorTypes op, ExprNode lhs, ExprNode rhs)
			: base(bmk)
		{
			Op = op;
			Lhs = lhs;
			Rhs = rhs;
		}

		public override object Evaluate(Renderer r)
		{
			switch (Op)
			{
				case OperatorTypes.logical_and:
					// Rhs is not evaluated when Lhs is false, so an Rhs that would fail is never
					// reached.
					if (!Lhs.EvaluateBool(r))
					{
						return false;
					}
					return Rhs.EvaluateBool(r);

				case OperatorTypes.logical_or:
					if (Lhs.EvaluateBool(r))
					{
						return true;
					}
					return Rhs.EvaluateBool(r);

				default:
					if (Operators.IsLogicalOp(Op))
					{
						return Operators.binary_operator(Op, Lhs.EvaluateBool(r), Rhs.EvaluateBool(r));

					}
					else
					{
						return Operators.binary_operator(Op, Lhs.Evaluate(r), Rhs.Evaluate(r));
					}
			}
		}

		internal override void Dump(int iIndent)
		{
			DumpLine(iIndent, "Binary Operator {0}:", Op.ToString());
			Lhs.Dump(iIndent+1);
			Rhs.Dump(iIndent+1);
		}
	}
}
