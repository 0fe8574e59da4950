/*
 * A dismissible tip box with a text line above two buttons: "OK, Got It!" hides the panel and
 * "Tell Me More" opens its Url through the platform. Every panel built is added to the static
 * _instances list. Through that list, SetHiddenPanels and GetHiddenPanels turn the hidden state of
 * all panels into one bitmask, keyed by each panel's TipFlag, and back.
 */
using System;
using System.Linq;
using Topten.GuiKit;

namespace Obvolio
{
    public class TipPanel : LinearLayout
    {
        static WeakList<TipPanel> _instances = new WeakList<TipPanel>();

        class ThemeData
        {
            public IDrawable Background;
        }

        public TipPanel()
            : base(Orientation.Vertical)
        {
            Width = -1;
            Height = -2;
            ThemeClass = "TipPanel";
            Padding = new EdgeInsets(10);
            Spacing = 10;
            InitSubViews = new View[]
            {
                _label = new TextView() { ThemeClass = ".Text", Gravity = Gravity.Left | Gravity.CenterV, Width = -1, Height = -2 },
                new LinearLayout(Orientation.Horizontal) 
                {	
                    Spacing = 10, 
                    Gravity = Gravity.Left | Gravity.CenterV, 
                    InitSubViews = new View[] 
                    {
                        new Button(Translation.T("OK, Got It!")) { ThemeClass=".Button", TakesFocus=false, Click=onGotIt },
                        new Button(Translation.T("Tell Me More")) { ThemeClass=".Button", TakesFocus=false, Click=onTellMeMore },
                    }
                }
            };
            _instances.Add(this);
        }

        /// <summary>
        /// A panel is hidden when any bit of its TipFlag is set in maskHidden and shown otherwise,
        /// so a panel with TipFlag 0 is always shown.
        /// </summary>
        public static void SetHiddenPanels(UInt32 maskHidden)
        {
            _instances.All().ForEach(x => x.Gone = (maskHidden & x.TipFlag) != 0);
        }

        /// <summary>
        /// ORs together the TipFlag of each hidden panel; panels that share a flag contribute its
        /// bit once.
        /// </summary>
        public static UInt32 GetHiddenPanels()
        {
            UInt32 mask = 0;
            _instances.All().Where(x => x.Gone).ForEach(x => mask |= x.TipFlag);
            return mask;
        }

        public UInt32 TipFlag { get; set; }
        public string Url { get; set; }

        TextView _label;
        public string Text
        {
            get { return _label.Text; }
            set { _label.Text = value; }
        }

        void onTellMeMore()
        {
            Platform.OpenURL(Url);
        }

        void onGotIt()
        {
            this.Gone = true;
        }

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            var data = GetThemeClass<ThemeData>();
            Background = data.Background;
        }
    }
}
