/*
 * Lists BasicColor values made by casting consecutive integers to the enum, and shows each one by
 * its entry in BasicColors.Names. Once DefaultName is assigned a non-null value, an extra entry
 * cast from -1 heads the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Topten.GuiKit;

namespace Obvolio
{
    public class BasicColorCombo : ComboBox<BasicColor>
    {
        public BasicColorCombo()
        {
            // Only indexes 0 to Names.Length-1 are listed here, so the -1 entry appears only after
            // DefaultName is assigned.
            Items.AddRange(Enumerable.Range(0, BasicColors.Names.Length).Select(x => (BasicColor)x));
            Width = 140;
        }

        protected override string OnFormatItem(BasicColor color)
        {
            if (color == BasicColor.Automatic)
                return _defaultName;
            // The value's integer is used directly as the index into Names.
            return BasicColors.Names[(int)color];
        }

        string _defaultName = Translation.T("Automatic");
        public string DefaultName
        {
            get { return _defaultName; }
            set
            {
                _defaultName = value;

                // refresh selection
                Items.Clear();
                if (_defaultName == null)
                {
                    Items.AddRange(Enumerable.Range(0, BasicColors.Names.Length).Select(x => (BasicColor)x));
                }
                else
                {
                    // Range(-1, Length+1) yields -1 through Length-1. For example, 8 names give
                    // the 9 values -1 to 7.
                    Items.AddRange(Enumerable.Range(-1, BasicColors.Names.Length+1).Select(x => (BasicColor)x));
                }
            }
        }
    }
}
