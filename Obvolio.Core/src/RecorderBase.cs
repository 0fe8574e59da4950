/*
 * Base for recorder nodes; the owning RecorderController sets Controller on add and clears it on
 * removal.
 */
namespace Obvolio.Core
{
    using System;
    using Obvolio.Utils;

    public abstract class RecorderBase : ExecutionNode
    {
        public RecorderController Controller;
        public RecorderBase(IntPtr handle) : base(handle)
        {
        }
    }
}
