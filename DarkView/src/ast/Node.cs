/*
 * Base for all template nodes. It keeps the source Bookmark used in error messages and prints
 * indented dumps to the console.
 */
using System;

namespace DarkView.ast
{
	abstract class Node
	{
		public Bookmark Bookmark;

		internal abstract void Dump(int iIndent);
		
		internal Node(Bookmark bmk)
		{
			Bookmark=bmk;
		}

		public static void DumpLine(int indent, string format, params object[] args)
		{
			// Indentation is four spaces per level. The format then goes through
			// Console.WriteLine, so literal braces in it must be doubled.
			Console.Write(new string(' ', 4 * indent));
			Console.WriteLine(format, args);
		}
	}


}
