namespace DarkView
{
	/// <summary>
	/// The operators of template expressions.
	/// </summary>
	public enum OperatorTypes
	{
		add,
		subtract,
		multiply,
		divide,
		modulus,
		negate,
		compare_eq,
		compare_ne,
		compare_lt,
		compare_le,
		compare_gt,
		compare_ge,
		logical_and,
		logical_or,
		logical_xor,
		logical_not,
	}
}
