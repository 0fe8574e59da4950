/*
 * Evaluates a name. With no Lhs, the renderer looks it up as a variable at level 0; otherwise
 * Utils.ResolveVariable finds it as a member of the Lhs value. A missing name raises
 * UndefinedError, which EvaluateBool turns into false, so a test on an absent variable is just
 * false. A null Lhs value raises CompileError instead, and EvaluateBool does not catch that.
 */
using System;

namespace DarkView.ast
{
	class ExprNodeProperty : ExprNode
	{
		public string MemberName;
		public ExprNode Lhs;

		public ExprNodeProperty(Bookmark bmk, ExprNode lhs, string strMemberName)
			: base(bmk)
		{
			Lhs = lhs;
			MemberName = strMemberName;
		}

		public override object Evaluate(Renderer r)
		{
			// Variable.
			if (Lhs == null)
			{
				object variable;
				if (r.Resolve(MemberName, out variable, 0))
					return variable;

				throw new UndefinedError(String.Format("Undefined variable '{0}'", MemberName), Bookmark);
			}

			// Property Reference...
			object target = Lhs.Evaluate(r);
			if (target == null)
				throw new CompileError(String.Format("Null Reference Exception", MemberName), Bookmark);

			object result;
			if (Utils.ResolveVariable(target, MemberName, out result))
				return result;

			throw new UndefinedError(String.Format("Object of type '{0}' doesn't support the property '{1}'", target.GetType().ToString(), MemberName), Bookmark);
		}

		internal override void Dump(int iIndent)
		{
			if (Lhs != null)
			{
				DumpLine(iIndent, "Property '{0}' of:", MemberName);
				Lhs.Dump(iIndent + 1);
			}
			else
			{
				DumpLine(iIndent, "Variable '{0}'", MemberName);
			}
		}
	}


}
