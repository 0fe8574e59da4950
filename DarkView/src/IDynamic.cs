namespace DarkView
{
	/// <summary>
	/// An object that resolves its own members and methods by name; returning false falls back
	/// to ordinary reflection.
	/// </summary>
	public interface IDynamic
	{
		bool InvokeMethod(string methodName, object[] Params, out object result);
		bool ResolveVariable(string variable, out object result);
	}
}
