namespace DarkView.ast
{
	/// Base class for all template statements
	abstract class Statement : Node
	{
		/// <summary>
		/// Writes this statement's output through the renderer.
		/// </summary>
		internal abstract void Render(Renderer renderer);

		internal Statement(Bookmark bmk) :
			base(bmk)
		{
		}
	}
}
