// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>The framed background of a popup around its content view.</summary>
    public class PopupBackgroundView : FrameLayout
    {
        View _contentView;

        public PopupBackgroundView()
        {
            Width = AutoSize.WrapContent;
            Height = AutoSize.WrapContent;
            Padding = new EdgeInsets(1);
            ThemeClass = "PopupBackground";
        }

        public View ContentView
        {
            get => _contentView;
            set
            {
                _contentView?.RemoveFromSuperview();
                _contentView = value;
                if (value != null)
                    SubViews.Add(value);
            }
        }

        public ScaleFactor ContentScale { get; set; } = ScaleFactor.One;

        class ThemeData
        {
            public IDrawable Background = new ShapeDrawable(new Color(55, 57, 66), null, 3);
        }

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            Background = GetThemeClass<ThemeData>().Background;
        }
    }
}
