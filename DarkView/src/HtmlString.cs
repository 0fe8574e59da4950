namespace DarkView
{
	/// <summary>
	/// Text that is already HTML and goes to the output as it is.
	/// </summary>
	public class HtmlString
	{
		private string m_html;

		public HtmlString(string html)
		{
			m_html = html;
		}

		public override string ToString()
		{
			return m_html;
		}
	}
}
