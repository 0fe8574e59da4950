/*
 * Turns a 16-bit channel mask into display text, with bit 0 shown as channel 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Core
{
    public static class ChannelMask
    {
        /// <summary>
        /// The same translated prefix is used whether one channel or several are listed.
        /// </summary>
        public static string Format(uint mask)
        {
            return Format(mask, Translation.T("Ch:"), Translation.T("Ch:"), Translation.T("Omni"));
        }

        public static string Format(uint mask, string strChannel, string strChannels, string strOmni)
        {
            // Special cases
            for (int i = 0; i < 16; i++)
                if (mask == (1 << i))
                    return string.Format("{0} {1}", strChannel, i + 1);

            // When all 16 bits are set, the omni text is returned. Single-bit masks were already
            // handled above. A mask of 0 falls through and yields the plural prefix followed by an
            // empty list.
            if (mask == 0xffff)
                return strOmni;

            // General case
            var strings = new List<string>();
            // Each run of consecutive set bits is consumed in one pass, because the inner loop
            // advances i to the run's last bit. Runs of one or two channels are listed one by one
            // and longer runs as a range. For example, mask 0x3B (bits 0, 1, 3, 4, 5) gives "Ch:
            // 1,2,4-6".
            for (int i = 0; i < 16; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    int i0 = i;
                    while (i < 15 && (mask & (1 << (i + 1))) != 0)
                    {
                        i++;
                    }

                    if (i == i0)
                    {
                        // Single
                        strings.Add(string.Format("{0}", i + 1));
                    }
                    else if (i == i0 + 1)
                    {
                        // Pair
                        strings.Add(string.Format("{0}", i0 + 1));
                        strings.Add(string.Format("{0}", i0 + 2));
                    }
                    else
                    {
                        // Range
                        strings.Add(string.Format("{0}-{1}", i0 + 1, i + 1));
                    }
                }
            }
            return string.Format("{0} {1}", strChannels, string.Join(",", strings));

        }
    }
}
