using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Core
{
    public static class IBlockableExtensions
    {
        // Invoke BlockAndNotify() on a list of IBlockable objects, and finally call a callback when everything's
        // complete.  The list may contain nulls
        public static void BlockAndNotify(this IEnumerable<IBlockable> objects, Action callback)
        {
            // Starts at 1 so the callback cannot fire while items are still being registered. An
            // item that completes synchronously only brings pending back down to 1.
            int pending = 1;
            Action handler = () =>
            {
                pending--;
                if (pending == 0)
                {
                    callback();
                }
            };
            objects.Where(x => x != null).ForEach(x => { pending++; x.BlockAndNotify(handler); });
            // Releases the initial count. If the list is empty or holds only nulls, the callback
            // runs here immediately. Otherwise it runs when the last item completes. The count is
            // not synchronized, so all completions are assumed to occur on one thread.
            handler();
        }

        // Invoke BlockAndRelease() on each item. List may contain nulls.
        public static void BlockAndRelease(this IEnumerable<IBlockable> objects)
        {
            objects.Where(x => x != null).ForEach(x => x.BlockAndRelease());
        }

        // Invoke CancelBlock() on each item. List may contain nulls
        public static void CancelBlock(this IEnumerable<IBlockable> objects)
        {
            objects.Where(x => x != null).ForEach(x => x.CancelBlock());
        }
    }
}
