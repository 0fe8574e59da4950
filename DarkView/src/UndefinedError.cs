namespace DarkView
{
	/// <summary>
	/// A variable or member that does not exist; conditions treat it as false.
	/// </summary>
	public class UndefinedError : CompileError
	{
		public UndefinedError(string message, Bookmark bmk)
			: base(message, bmk)
		{
		}
	}
}
