// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>
    /// A push button: pressed while the pointer is down on it, clicked (OnClick: Click, then
    /// TrackPopup) when released over it, or by Space/Return while focused.
    /// </summary>
    public class Button : TextView
    {
        public Button(string text) : base(text)
        {
            TextAlignment = Gravity.Center;
            Padding = new EdgeInsets(6, 3, 6, 3);
            TakesFocus = true;
            TabStop = true;
        }

        public Button() : this(null)
        {
        }

        public Action Click;

        /// <summary>Shows the button's popup (a menu) when set.</summary>
        public Action TrackPopup { get; set; }

        /// <summary>When it returns true, presses are ignored.</summary>
        public Func<bool> PointerLock { get; set; }

        public bool HasMnemonics { get; set; }

        class ThemeData
        {
            public IDrawable Background;
        }

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            var td = GetThemeClass<ThemeData>();
            if (td.Background is ShapeDrawable sd && sd.PointSize == null && sd.Color == Theme.BackgroundColor)
                td.Background = new ShapeDrawable(Theme.FaceColor, null, 3);
            Background = td.Background;
        }

        public virtual void OnClick()
        {
            Click?.Invoke();
            TrackPopup?.Invoke();
        }

        protected override void OnTouch(Touch touch)
        {
            switch (touch.State)
            {
                case TouchState.Start:
                    if (PointerLock != null && PointerLock())
                        break;
                    StatePressed = true;
                    touch.Update(TouchState.Dragged);
                    break;

                case TouchState.End:
                    if (StatePressed)
                    {
                        StatePressed = false;
                        if (VisibleBounds.Contains(touch.ViewPoint(this)) && Enabled)
                            OnClick();
                    }
                    break;

                case TouchState.Canceled:
                    StatePressed = false;
                    break;
            }
            base.OnTouch(touch);
        }

        protected override void OnKey(Key key)
        {
            if (key.IsPress && (key.KeyCode == KeyCode.Space || key.KeyCode == KeyCode.Return))
            {
                key.Handled = true;
                OnClick();
                return;
            }
            base.OnKey(key);
        }
    }
}
