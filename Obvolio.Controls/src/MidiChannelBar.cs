/*
 * Shows a row of MIDI channel toggle buttons (None, Same/Omni, then channels 1 to 16) and exposes
 * the selection either as a 16-bit ChannelMask in multi-select mode or as a single zero-based
 * Channel otherwise. Each button's click is routed up to the enclosing bar, which rewrites the
 * checked state of every button through those two properties and raises Changed only when the
 * value actually differs. MultiSelect and HasSameButton both reset the selection and then decide
 * which of the two special buttons is visible and how it is labelled. The bar, not its buttons, is
 * the tab stop, and Left/Right arrows move focus between the visible buttons.
 */
using System;
using Topten.GuiKit;
using Topten.GuiKit.Input;
using Topten.GuiKit.Primitives;

namespace Obvolio
{
    public class MidiChannelBar : LinearLayout
    {
        /// <summary>
        /// Raised through OnChanged after a click alters the selection; setting ChannelMask or
        /// Channel from code does not raise it.
        /// </summary>
        public Action Changed;

        // UI stuff
        Button _noneButton;
        /// <summary>
        /// Labelled "Omni" in multi-select mode, where checking it means all channels, and "Same"
        /// in single mode; ShowButtons picks the text and visibility.
        /// </summary>
        Button _sameOrOmniButton;

        /// <summary>
        /// Buttons are not tab stops themselves, so Tab treats the whole bar as one stop; a click
        /// is forwarded to the nearest MidiChannelBar ancestor, and nothing happens if there is
        /// none.
        /// </summary>
        class ChannelButton : Button
        {
            public ChannelButton(string text) : base(text)
            {
                TabStop = false;
            }

            public override void OnClick()
            {
                SuperviewOfType<MidiChannelBar>()?.OnButtonClick(this);
            }
        }


        public MidiChannelBar() : base(Orientation.Horizontal)
        {
            Width = -2;
            Height = -2;
            Padding = new EdgeInsets(2);
            Spacing = 1;
            ThemeClass = "MidiChannelBar";
            TabStop = true;
            TakesFocus = true;
            IsLocalFocusContainer = true;

            var font = new Font("GuiKitSans", 9, false);

            SubViews.Add(_noneButton = new ChannelButton(Translation.T("None"))
            {
                Width = 40,
                Height = 23,
                Font = font,
            });

            SubViews.Add(_sameOrOmniButton = new ChannelButton(Translation.T("Same"))
            {
                Width = 40,
                Height = 23,
                Font = font,
                Visible = false,
            });

            // Channel button i carries InternalId 1000 + i, so channel 1 is 1000 and channel 16 is
            // 1015; the mask and channel code rely on this offset to map buttons to bits.
            for (int i = 0; i < 16; i++)
            {
                SubViews.Add(new ChannelButton((i + 1).ToString())
                {
                    Width = 22,
                    Height = -1,
                    Font = font,
                    DrawPadding = EdgeInsets.Zero,
                    Padding = new EdgeInsets(-3, -3, -3, -3),
                    InternalId = i + 1000
                });
            }

            // Must come last, since the setter reads and writes the buttons created above and also
            // sets initial visibility.
            MultiSelect = true;
        }

        public uint ChannelMask
        {
            get
            {
                // Omni takes priority over the per-channel buttons, because the setter leaves them
                // all unchecked when the mask is 0xFFFF.
                if (_sameOrOmniButton.StateChecked)
                {
                    return 0xFFFF;
                }
                if (_noneButton.StateChecked)
                {
                    return 0;
                }
                uint mask = 0;
                for (int i = 0; i < 16; i++)
                {
                    if (FindViewByInternalId(1000 + i).StateChecked)
                        mask |= 1u << i;
                }
                return mask;
            }
            set
            {
                _noneButton.StateChecked = value == 0;
                _sameOrOmniButton.StateChecked = value == 0xFFFF;
                // All-channels is shown by the Omni button alone, so the channel buttons are
                // cleared rather than all checked.
                if (value == 0xFFFF)
                    value = 0;

                for (int i = 0; i < 16; i++)
                {
                    FindViewByInternalId(1000 + i).StateChecked = (value & (1u << i)) != 0;
                }
            }
        }

        /// <summary>
        /// Zero-based channel index (0 for the button labelled 1), or -1 when nothing is selected;
        /// only valid when MultiSelect is false.
        /// </summary>
        public int Channel
        {
            get
            {
                if (_multiSelect)
                {
                    throw new InvalidOperationException("Don't use Channel property for multi-select channel bar");
                }

                if (_noneButton.StateChecked)
                    return -1;

                for (short i=0; i<16; i++)
                {
                    if (FindViewByInternalId(1000+ i).StateChecked)
                        return i;
                }

                return -1;
            }

            set
            {
                if (_multiSelect)
                {
                    throw new InvalidOperationException("Don't use Channel property for multi-select channel bar");
                }

                _noneButton.StateChecked = value == -1;
                // Both special buttons are checked for -1 so that whichever one ShowButtons made
                // visible shows as selected.
                _sameOrOmniButton.StateChecked = value == -1;
                for (short i = 0; i < 16; i++)
                {
                    FindViewByInternalId(1000 + i).StateChecked = (i == value);
                }
            }
        }

        public virtual void OnChanged()
        {
            Changed?.Invoke();
        }
        
        private bool _multiSelect;
        public bool MultiSelect
        {
            get
            {
                return _multiSelect;
            }
            set
            {
                _multiSelect = value;
                if (_multiSelect)
                {
                    ChannelMask = 0;
                }
                else
                {
                    Channel = -1;
                }

                ShowButtons();
            }
        }

        private bool _hasSameButton;
        public bool HasSameButton
        {
            get
            {
                return _hasSameButton;
            }
            set
            {
                _hasSameButton = value;
                if (_multiSelect)
                {
                    ChannelMask = 0;
                }
                else
                {
                    Channel = -1;
                }

                ShowButtons();
            }
        }

        /// <summary>
        /// Multi-select shows both None and Omni; single mode shows Same when HasSameButton is set,
        /// otherwise None.
        /// </summary>
        void ShowButtons()
        {
            _noneButton.Visible = _multiSelect ||  !_hasSameButton;
            _sameOrOmniButton.Visible = _multiSelect || _hasSameButton;
            _sameOrOmniButton.Text = _multiSelect ?  Translation.T("Omni") : Translation.T("Same");
        }

        class ThemeData
        {
            public IDrawable Background = Color.Black;
        }

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            Background = GetThemeClass<ThemeData>().Background;
        }

        /// <summary>
        /// The bar itself takes focus, so when the base search yields nothing or the bar, focus is
        /// passed on to its first visible child.
        /// </summary>
        protected override View FindViewToTakeFocus()
        {
            var fv = base.FindViewToTakeFocus();
            if (fv == null || fv == this)
            {
                // No focusable child found, take focus ourself and search for
                // first focusable child

                fv = FindNextView(this, 1, x => x.Visible, true);
            }
            return fv;
        }

        protected override void OnKey(Key key)
        {
            if (key.IsPress)
            {
                if (key.KeyCode == KeyCode.Left || key.KeyCode == KeyCode.Right)
                {
                    // The bar itself is excluded from the search so arrows cycle among its
                    // buttons; returning skips the base key handling.
                    var target = FindNextView(ActiveFocusedView, key.KeyCode == KeyCode.Left ? -1 : 1, x => x.Visible && x != this, true);
                    target.TakeFocus(true);
                    return;
                }
            }

            base.OnKey(key);
        }

        private void OnButtonClick(Button b)
        {
            if (_multiSelect)
            {
                var currentMask = ChannelMask;
                if (b == _noneButton)
                {
                    ChannelMask = 0;
                }
                else if (b == _sameOrOmniButton)
                {
                    ChannelMask = 0xFFFF;
                }
                else
                {
                    // Control-click toggles one bit of the current mask; for example, with Omni
                    // checked the getter gives 0xFFFF, and Ctrl-clicking channel 3 (id 1002) gives
                    // 0xFFFB, so Omni is cleared and the other fifteen buttons are checked.
                    // Toggling off the last channel gives 0, which checks None.
                    if (Keyboard.IsKeyPressed(KeyCode.Control))
                    {
                        ChannelMask ^= 1u << (b.InternalId - 1000);
                    }
                    else
                    {
                        // A plain click selects only that channel, e.g. id 1004 gives 1 << 4 =
                        // 0x10.
                        ChannelMask = 1u << (b.InternalId - 1000);
                    }
                }

                // Comparing with the value read before the click means re-clicking the sole
                // checked channel raises no event.
                if (ChannelMask != currentMask)
                    OnChanged();
            }
            else
            {
                var currentChannel = Channel;

                if (b == _noneButton)
                {
                    Channel = -1;
                }
                else if (b == _sameOrOmniButton)
                {
                    // Same maps to -1 like None; Channel's setter then checks both special
                    // buttons.
                    Channel = -1;
                }
                else
                {
                    Channel = b.InternalId - 1000;
                }

                if (Channel != currentChannel)
                    OnChanged();
            }
        }
    }
}
