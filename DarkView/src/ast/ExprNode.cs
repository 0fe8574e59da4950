/*
 * Base for expression nodes; EvaluateBool converts the result with Utils.BoolFromObject and treats
 * an UndefinedError as false.
 */
namespace DarkView.ast
{
	abstract class ExprNode : Node
	{
		public ExprNode(Bookmark bmk) : base(bmk)
		{
		}

		public virtual object Evaluate(Renderer r)
		{
			return null;
		}

		public override string ToString()
		{
			return "expression??";
		}

		public bool EvaluateBool(Renderer r)
		{
			try
			{
				return Utils.BoolFromObject(Evaluate(r));
			}
			catch (UndefinedError)
			{
				return false;
			}
		}
	}


}
