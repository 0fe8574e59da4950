/*
 * Applies one operator to operand values the caller has already evaluated. binary_operator handles
 * the logical and comparison cases first, then string joining for add, and only then the numeric
 * path, which picks long or double arithmetic from the operand types. unary_operator handles not
 * and negate. Operands that fit no case end in the InvalidOperationException that BadOperands
 * builds, while a non-bool given to a logical operator fails at its cast.
 */
namespace DarkView
{
	using System;

	/// <summary>
	/// Evaluates the operators of template expressions. Logical operators get bools; arithmetic
	/// works on numbers (integers stay integers, anything else is done as double) and "+" joins
	/// strings.
	/// </summary>
	static class Operators
	{
		public static bool IsLogicalOp(OperatorTypes op)
		{
			return op == OperatorTypes.logical_and || op == OperatorTypes.logical_or ||
				op == OperatorTypes.logical_xor || op == OperatorTypes.logical_not;
		}

		public static object binary_operator(OperatorTypes op, object lhs, object rhs)
		{
			switch (op)
			{
				case OperatorTypes.logical_and:
					// Both sides are already evaluated, so && and || here choose a result but skip
					// no work; a non-bool operand throws InvalidCastException at the cast, not
					// BadOperands.
					return (bool)lhs && (bool)rhs;
				case OperatorTypes.logical_or:
					return (bool)lhs || (bool)rhs;
				case OperatorTypes.logical_xor:
					return (bool)lhs ^ (bool)rhs;
				case OperatorTypes.compare_eq:
					return AreEqual(lhs, rhs);
				case OperatorTypes.compare_ne:
					return !AreEqual(lhs, rhs);
				case OperatorTypes.compare_lt:
					return Compare(op, lhs, rhs) < 0;
				case OperatorTypes.compare_le:
					return Compare(op, lhs, rhs) <= 0;
				case OperatorTypes.compare_gt:
					return Compare(op, lhs, rhs) > 0;
				case OperatorTypes.compare_ge:
					return Compare(op, lhs, rhs) >= 0;
				case OperatorTypes.add:
					// One string or HtmlString side is enough, so 2 + "px" gives "2px"; the result
					// is a plain string, not an HtmlString.
					if (lhs is string || rhs is string || lhs is HtmlString || rhs is HtmlString)
						return Utils.StringFromObject(lhs) + Utils.StringFromObject(rhs);
					break;
			}

			// Bool and char have type codes below SByte, so they fail here along with null and any
			// other non-numeric type.
			if (!IsNumber(lhs) || !IsNumber(rhs))
				throw BadOperands(op, lhs, rhs);

			// Example: 7 / 2 gives 3 here, while 7 / 2.0 takes the double branch and gives 3.5; a
			// decimal operand also goes through double.
			if (IsInteger(lhs) && IsInteger(rhs))
			{
				long a = Convert.ToInt64(lhs);
				long b = Convert.ToInt64(rhs);
				switch (op)
				{
					case OperatorTypes.add: return IntOrLong(lhs, rhs, a + b);
					case OperatorTypes.subtract: return IntOrLong(lhs, rhs, a - b);
					case OperatorTypes.multiply: return IntOrLong(lhs, rhs, a * b);
					// An integer zero divisor throws DivideByZeroException, while the double
					// branch gives infinity or NaN instead.
					case OperatorTypes.divide: return IntOrLong(lhs, rhs, a / b);
					case OperatorTypes.modulus: return IntOrLong(lhs, rhs, a % b);
				}
			}
			else
			{
				double a = Convert.ToDouble(lhs);
				double b = Convert.ToDouble(rhs);
				switch (op)
				{
					case OperatorTypes.add: return a + b;
					case OperatorTypes.subtract: return a - b;
					case OperatorTypes.multiply: return a * b;
					case OperatorTypes.divide: return a / b;
					case OperatorTypes.modulus: return a % b;
				}
			}
			throw BadOperands(op, lhs, rhs);
		}

		public static object unary_operator(OperatorTypes op, object rhs)
		{
			switch (op)
			{
				case OperatorTypes.logical_not:
					return !(bool)rhs;
				case OperatorTypes.negate:
					// Integers are negated as long and narrowed back, so negating a byte 5 gives
					// int -5.
					if (IsInteger(rhs))
						return IntOrLong(rhs, rhs, -Convert.ToInt64(rhs));
					if (IsNumber(rhs))
						return -Convert.ToDouble(rhs);
					break;
			}
			throw BadOperands(op, rhs, null);
		}

		static bool AreEqual(object lhs, object rhs)
		{
			// Numbers compare by value across types, so 1 == 1.0 is true; other values use
			// object.Equals, which also makes null equal null.
			if (IsNumber(lhs) && IsNumber(rhs))
				return Convert.ToDouble(lhs) == Convert.ToDouble(rhs);
			return Equals(lhs, rhs);
		}

		static int Compare(OperatorTypes op, object lhs, object rhs)
		{
			if (IsNumber(lhs) && IsNumber(rhs))
				return Convert.ToDouble(lhs).CompareTo(Convert.ToDouble(rhs));
			var c = lhs as IComparable;
			// Non-numbers must share one exact type that implements IComparable, so comparing a
			// string with null or with a number fails.
			if (c == null || rhs == null || lhs.GetType() != rhs.GetType())
				throw BadOperands(op, lhs, rhs);
			return c.CompareTo(rhs);
		}

		static bool IsNumber(object o)
		{
			if (o == null)
				return false;
			var tc = Type.GetTypeCode(o.GetType());
			return tc >= TypeCode.SByte && tc <= TypeCode.Decimal;
		}

		static bool IsInteger(object o)
		{
			if (o == null)
				return false;
			var tc = Type.GetTypeCode(o.GetType());
			return tc >= TypeCode.SByte && tc <= TypeCode.UInt64;
		}

		// As in C#, operands no wider than int give an int.
		static object IntOrLong(object lhs, object rhs, long v)
		{
			// The type codes up to Int32 are SByte, Byte, Int16, UInt16 and Int32; a uint or long
			// on either side keeps the long, so uint 3 + int 4 gives long 7.
			if (Type.GetTypeCode(lhs.GetType()) <= TypeCode.Int32 && Type.GetTypeCode(rhs.GetType()) <= TypeCode.Int32)
				return (int)v;
			return v;
		}

		static Exception BadOperands(OperatorTypes op, object lhs, object rhs)
		{
			return new InvalidOperationException(string.Format("Operator '{0}' can't be applied to '{1}' and '{2}'",
				op, lhs == null ? "null" : lhs.GetType().Name, rhs == null ? "null" : rhs.GetType().Name));
		}
	}
}
