/*
 * An exception carrying an error message. CoreEngine.WillStart throws it with the native engine's
 * error text.
 */
using System;

namespace Obvolio.Core
{
    public class CoreException : Exception
    {
        public CoreException(String error) : base(error)
        {
        }
    }
}
