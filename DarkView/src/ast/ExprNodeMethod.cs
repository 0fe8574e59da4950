/*
 * Evaluates a call. All arguments are evaluated first, left to right. If there is an Lhs, the
 * method is invoked on the value it produces; otherwise the renderer resolves the name as a
 * function at level 0. An IDynamic target may handle the call itself before the default reflection
 * binder picks a public method that fits the arguments. Any failure, including one raised by the
 * called method, is rethrown as a CompileError with this node's bookmark and the method name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DarkView.ast
{
	// Handles ".Blah(arg1,arg2......)" and "Blah(arg1,arg2.....)"
	class ExprNodeMethod : ExprNode
	{
		public string MethodName;
		public ExprNode Lhs;
		public List<ExprNode> Arguments=new List<ExprNode>();

		public ExprNodeMethod(Bookmark bmk, ExprNode lhs, string strMethodName)
			: base(bmk)
		{
			MethodName = strMethodName;
			Lhs = lhs;
		}

		public override object Evaluate(Renderer r)
		{
			// Prepare parameters first...
			object[] Params = new object[Arguments.Count];
			// Arguments are evaluated before the target, so their side effects happen first.
			for (int i = 0; i < Params.Length; i++)
			{
				Params[i] = Arguments[i].Evaluate(r);
			}

			object result;
			if (Lhs != null)
			{
				object target = Lhs.Evaluate(r);

				// A null target is reported here as an error instead of being passed to
				// reflection.
				if (target == null)
					throw new CompileError(String.Format("Null reference error"), Bookmark);

				// Invoke the method
				try
				{
					Type t = target.GetType();
					// An IDynamic target gets first try; if it declines, reflection is used.
					IDynamic id = target as IDynamic;
					if (id == null || !id.InvokeMethod(MethodName, Params, out result))
						result = t.InvokeMember(MethodName, BindingFlags.InvokeMethod, Type.DefaultBinder, target, Params);
				}
				catch (Exception x)
				{
					throw new CompileError(String.Format("Error invoking method '{0}' - {1}", MethodName, x.Message), Bookmark);
				}
			}
			else
			{
				// Invoke a function
				try
				{
					// Level 0 is the current scope; ExprNodeOuter reaches higher levels through
					// Outer.
					result = r.InvokeMethod(MethodName, Params, 0);
				}
				catch (Exception x)
				{
					throw new CompileError(String.Format("Error invoking function - '{0}' - {1}", MethodName, x.Message), Bookmark);
				}
			}

			return result;
		}

		internal override void Dump(int iIndent)
		{
			DumpLine(iIndent, "Invoke Method: {0} with args:", MethodName);
			foreach (ExprNode n in Arguments)
				n.Dump(iIndent + 1);

			if (Lhs != null)
			{
				DumpLine(iIndent, "on object:");
				Lhs.Dump(iIndent + 1);
			}
		}


	}


}
