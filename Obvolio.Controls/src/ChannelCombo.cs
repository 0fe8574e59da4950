using System;
using System.Collections.Generic;
using System.Linq;
using Topten.GuiKit;

namespace Obvolio
{
    /// <summary>
    /// A combo box for selecting a MIDI channel
    /// </summary>
    public class ChannelCombo : ComboBox<int>
    {
        bool _hasSame = true;

        /// <summary>
        /// Construct a new ChannelCombo
        /// </summary>
        public ChannelCombo()
        {
            HasSame = true;
            Width = 60;
        }

        /// <summary>
        /// Control whether a 'Same' option is added 
        /// </summary>
        public bool HasSame
        {
            get => _hasSame;
            set
            {
                _hasSame = value;

                Items.Clear();
                // With Same, items run -1..15 (17 entries); without it, 0..15.
                Items.AddRange(Enumerable.Range(_hasSame ? -1 : 0, _hasSame ? 17 : 16));
            }
        }

        protected override string OnFormatItem(int item)
        {
            // Channels are stored zero-based and displayed one-based, so 0 shows as "1".
            if (item >= 0)
                return string.Format("{0}", item + 1);
            return Translation.T("Same");
        }
    }
}
