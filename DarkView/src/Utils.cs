/*
 * Template expression nodes use these helpers to look up members, treat values as true or false,
 * and turn values into strings. Member lookup tries an IDynamic target first and then reflection.
 * For variables, it also tries an IDictionary after reflection. Two string helpers are also here:
 * one quotes text for JavaScript and one strips tags.
 */
namespace DarkView
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Text;
	using System.Reflection;
	using System.Globalization;

	static class Utils
	{
		/// <summary>
		/// Returns false when the target is null or when reflection cannot find or bind the method.
		/// An exception thrown by the called method itself is not turned into false.
		/// </summary>
		internal static bool InvokeMethod(object target, string methodName, Type[] Types, object[] Params, out object result)
		{
			result =null;
			if(target == null)
				return false;

			IDynamic id = target as IDynamic;
			if (id!=null)
			{
				if (id.InvokeMethod(methodName, Params, out result))
					return true;
			}

			Type t = target.GetType();
			try
			{
				result = t.InvokeMember(methodName, BindingFlags.InvokeMethod, Type.DefaultBinder, target, Params);
			}
			catch (TargetInvocationException x)
			{
				// Reflection wraps the called method's exception, so this unwraps it. The caller
				// sees the method's own exception type.
				throw x.InnerException;
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Lookup order is IDynamic, then a public property with this exact name, then a dictionary
		/// key. A property with the same name wins over a dictionary entry.
		/// </summary>
		internal static bool ResolveVariable(object target, string variable, out object result)
		{
			result=null;

			if(target == null)
				return false;

			IDynamic id=target as IDynamic;
			if (id!=null)
			{
				if (id.ResolveVariable(variable, out result))
					return true;
			}


			PropertyInfo pi = target.GetType().GetProperty(variable);
			if (pi!=null)
			{
				result = pi.GetValue(target, null);
				return true;
			}

			IDictionary d = target as IDictionary;
			if (d != null && d.Contains(variable))
			{
				result = d[variable];
				return true;
			}

			return false;

		}

		internal static string JSEncode(string s)
		{
			if (s==null || s.Length==0)
				return "\"\"";
			char ch;
			int i;
			int length=s.Length;
			// The capacity is only a starting size; the builder grows when escapes add characters.
			StringBuilder sb = new StringBuilder(length+4);
			sb.Append('\"');
			for (i=0; i<length; i+=1) 
			{
				ch=s[i];
				if (ch == '\\' || ch == '"' || ch == '>') 
				{
					sb.Append('\\');
					sb.Append(ch);
				} 
				else if (ch=='\b')
					sb.Append("\\b");
				else if (ch=='\t')
					sb.Append("\\t");
				else if (ch=='\n')
					sb.Append("\\n");
				else if (ch=='\f')
					sb.Append("\\f");
				else if (ch=='\r')
					sb.Append("\\r");
				else if (ch  < ' ')
				{
					string ss=("000" + ((int)ch).ToString("X", CultureInfo.InvariantCulture));
					sb.Append("\\u" + ss.Substring(ss.Length - 4));
				}
				else
					sb.Append(ch);
			}
			sb.Append('\"');
			return sb.ToString();
		}

		/// <summary>
		/// Removes everything from each '&lt;' through the next '&gt;', including both brackets. A
		/// '&lt;' with no closing bracket drops the rest of the text, and a stray '&gt;' is removed
		/// on its own. The output is never longer than the input, so an array the size of the
		/// source is enough.
		/// </summary>
		internal static string StripTags(string source)
		{
			char[]	array = new char[source.Length];
			int	    arrayIndex=0;
			bool	inside=false;
			for(int i=0; i<source.Length; i++)
			{
				char let=source[i];
				if (let == '<')
				{
					inside=true;
					continue;
				}
				if (let == '>')
				{
					inside = false;
					continue;
				}
				if (!inside)
				{
					array[arrayIndex]=let;
					arrayIndex++;
				}
			}
			return new String(array, 0, arrayIndex);
		}

		/// <summary>
		/// Null is false. A string or HtmlString is true when it is non-empty, and a sequence is
		/// true when it yields at least one item. Any other class instance is true, and value types
		/// go through Convert.ToBoolean, so the number 0 is false.
		/// </summary>
		internal static bool BoolFromObject(object o)
		{
			if(o==null)
				return false;

			string s=o as string;
			if (s==null)
			{
				HtmlString hs=o as HtmlString;
				if (hs!=null)
				{
					s=hs.ToString();
				}
			}

			if (s!=null)
			{
				return s.Length>0;
			}
					
			IEnumerable e=o as IEnumerable;
			if (e!=null)
			{
				IEnumerator es=e.GetEnumerator();
				return es.MoveNext();
			}

			Type t=o.GetType();
			if (t.IsClass || t.IsInterface)
				return true;
			return Convert.ToBoolean(o);
		}

		/// <summary>
		/// Null becomes an empty string instead of throwing.
		/// </summary>
		internal static string StringFromObject(object o)
		{
			if (o==null)
				return "";
			return o.ToString();
		}




	}
        
}
