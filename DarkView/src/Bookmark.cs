namespace DarkView
{
	/// <summary>
	/// A position in the template source, carried by every node and by the errors it raises.
	/// </summary>
	public class Bookmark
	{
		public Bookmark(string fileName, int line, int column)
		{
			FileName = fileName;
			Line = line;
			Column = column;
		}

		public string FileName;
		public int Line;
		public int Column;

		public override string ToString()
		{
			return string.Format("{0}({1},{2})", FileName, Line, Column);
		}
	}
}
