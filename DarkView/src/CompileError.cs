namespace DarkView
{
	using System;

	/// <summary>
	/// An error in a template expression, reported with its source position.
	/// </summary>
	public class CompileError : Exception
	{
		public CompileError(string message, Bookmark bmk)
			: base(bmk == null ? message : string.Format("{0}: {1}", bmk, message))
		{
			Bookmark = bmk;
		}

		public Bookmark Bookmark { get; private set; }
	}
}
