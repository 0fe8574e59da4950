using System;

namespace Obvolio.Core
{
    /// <summary>
    /// Interface representing an object that has a unique identifier used for
    /// interop with the native code.
    /// </summary>
    public interface IInteropObject
    {
        /// <summary>
        /// Gets the identifier assigned to this object. Read-only.
        /// </summary>
        nint InteropId { get; }
    }
}
