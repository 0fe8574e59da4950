/*
 * A ticker that acts as its own list provider. The item count and text come from an assigned
 * IDataProvider, and each row is a reusable single-line button whose width is measured from its
 * text. A font size, adjustable with Ctrl+PageUp and Ctrl+PageDown, drives two fonts cloned from
 * the theme font. The checked row uses the full-size font and the others use three quarters of it.
 * Clicking a row raises ItemClicked with the row's InternalId.
 */
using System;
using System.Collections.Generic;
using Topten.GuiKit;

namespace Obvolio
{
    public class SimpleTickerView : TickerView, IVirtualListProvider
    {
        public SimpleTickerView()
        {
            List.Provider = this;
        }

        protected virtual void OnItemClicked(int item)
        {
            ItemClicked?.Invoke(item);
        }

        double _fontSize = 18;

        /// <summary>
        /// Assigning a provider reloads the list, so the count and texts are fetched again.
        /// </summary>
        public IDataProvider Provider
        {
            get
            {
                return _dataProvider;
            }
            set
            {
                _dataProvider = value;
                List.ReloadData();
            }
        }

        public double FontSize
        {
            get
            {
                return _fontSize;
            }
            set
            {
                // A change rebuilds both fonts, reloads the rows and remeasures the view. If the
                // view had focus, the current item is captured first and then restored, along with
                // focus.
                if (_fontSize!=value)
                {
                    var hasFocus = ContainsActiveFocus;
                    var item = List.CurrentItem;

                    _fontSize = value;
                    UpdateItemFont();
                    List.ReloadData();
                    InvalidateMeasure();

                    if (hasFocus)
                    {
                        if (item>=0)
                        {
                            AnimateToItem(item, false);
                            List.MoveCurrentItem(item, SelectMode.None, true, true);
                        }
                        TakeFocus(true);
                    }
                }
            }
        }
        /// <summary>
        /// Inserting and deleting also update the view state, while ReloadItem only refreshes one
        /// row.
        /// </summary>
        public void InsertItem(int index)
        {
            List.InsertItem(index);
            UpdateViewState();
        }

        public void DeleteItem(int index)
        {
            List.DeleteItem(index);
            UpdateViewState();
        }

        public void ReloadItem(int index)
        {
            List.ReloadItem(index);
        }


        protected override void OnPreviewKey(Key key)
        {
            // Only a bare Ctrl modifier counts. PageUp grows the font by 1, and PageDown shrinks
            // it by 1 but not below 8: 9 goes to 8, and 8 stays 8. Handled keys are not passed to
            // the base.
            if (key.IsPress && key.Modifiers==KeyModifier.Ctrl)
            {
                if (key.KeyCode==Keys.PageUp)
                {
                    FontSize++;
                    return;
                }

                if (key.KeyCode==Keys.PageDown)
                {
                    if (FontSize>8)
                        FontSize--;
                    return;
                }
            }

            base.OnPreviewKey(key);
        }

        protected override SizeI OnMeasureContent(ScaleFactor dpi, MeasureKind measureKind, int parentWidth, int parentHeight)
        {
            var dc = DpiContent;

            // The width is left at 0. The height is one line of ItemFont, measured from "X", plus
            // the list's vertical content insets, converted to pixels.
            return dc.ToPixels(new Size(0, ItemFont.MeasureString("X").Height + List.ContentInsets.Height));
        }

        public Action<int> ItemClicked;
        Font ItemFont;
        Font ItemFontInactive;

        public interface IDataProvider
        {
            int GetItemCount();
            string GetItemText(int item);
        }

        IDataProvider _dataProvider;

        #region Item View

        class ItemView : Button
        {
            public ItemView() : base("")
            {
                ThemeClass = ".Item";

                TabStop=false;
                MaxLines = 1;
            }

            /// <summary>
            /// The checked state set here decides which font ApplyFontSize later picks.
            /// </summary>
            public void Init(string item, bool isChecked)
            {
                Text = item;
                StateChecked = isChecked;
            }

            public override void OnClick()
            {
                (this.SuperviewOfType<SimpleTickerView>()).OnItemClicked(InternalId);
            }

            void ApplyFontSize()
            {
                // The owning ticker is found through the superview, so nothing happens while the
                // view is detached. The method runs again on every state change and theme load.
                if (Superview!=null)
                {
                    if (StateChecked)
                        Font = this.SuperviewOfType<SimpleTickerView>().ItemFont;
                    else
                        Font = this.SuperviewOfType<SimpleTickerView>().ItemFontInactive;
                }
            }

            protected override void OnControlStateChanged(ControlState oldState)
            {
                base.OnControlStateChanged(oldState);
                ApplyFontSize();
            }

            protected override void OnLoadTheme()
            {
                base.OnLoadTheme();
                ApplyFontSize();
            }
        }

        #endregion

        void IVirtualListProvider.SetList(VirtualList list)
        {
        }

        int IVirtualListProvider.GetItemCount()
        {
            // With no provider assigned, the count is zero.
            return _dataProvider?.GetItemCount() ?? 0;
        }

        View IVirtualListProvider.GetItemView(int item)
        {
            var view = List.CreateReusableView<ItemView>();
            // A row is checked when its index equals AutoHomeItem.
            view.Init(_dataProvider.GetItemText(item), item==AutoHomeItem);
            return view;
        }

        Size IVirtualListProvider.GetItemSize(int item)
        {
            // The width is the text width plus one text height as padding, measured with the
            // full-size font; for example, text 60 wide and 20 high gives 80. The height is
            // returned as 0.
            var textSize = ItemFont.MeasureString(_dataProvider.GetItemText(item));
            return new Size(textSize.Width + textSize.Height, 0);
        }

        bool IVirtualListProvider.IsHeaderItem(int index)
        {
            return false;
        }

        string IVirtualListProvider.GetItemAutomationText(int item)
        {
            return _dataProvider.GetItemText(item);
        }


        class ThemeData
        {
            public Font Font = SystemMetrics.DefaultFont;
        }

        ThemeData _themeData;
        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            _themeData=GetThemeClass<ThemeData>();
            UpdateItemFont();
        }

        void UpdateItemFont()
        {
            // Nothing happens until the theme has loaded. At the default size of 18, the inactive
            // font is 13.5.
            if (_themeData!=null)
            {
                ItemFont = _themeData.Font.Clone();
                ItemFont.Size = _fontSize;

                ItemFontInactive = _themeData.Font.Clone();
                ItemFontInactive.Size = (_fontSize * 0.75);
            }
        }
    }
}
