/*
 * Declares internal EmbeddedAttribute and NullableAttribute types in their expected namespaces,
 * with the missing-XML-comment warning 1591 switched off around them.
 */
#pragma warning disable 1591

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// The single-byte form wraps its argument in a one-element array.
        /// </summary>
        public NullableAttribute(byte a)
        {
            NullableFlags = new byte[] { a };
        }

        /// <summary>
        /// The array form keeps the caller's reference, so later changes to that array show through
        /// NullableFlags.
        /// </summary>
        public NullableAttribute(byte[] a)
        {
            NullableFlags = a;
        }
    }
}

#pragma warning restore 1591
