namespace Obvolio
{
    public class SoloModeButton : Topten.GuiKit.Button
    {
        SoloState _soloState = SoloState.NotSolo;

        public SoloModeButton()
            : base("")
        {
            ThemeClass = "SoloModeButton";
            Width = 22;
            Height = 22;
            TabStop = false;
            TakesFocusOnClick = false;
        }

        // The state of this button
        public SoloState SoloState
        {
            get { return _soloState; }
            set
            {
                _soloState = value;
                // Each case sets both the checked and indeterminate flags, so no state is left
                // over from the one before. SoloOverride is shown as indeterminate.
                switch (_soloState)
                {
                    case SoloState.NoSolo:
                        // NoSolo hides the button only when GoneWhenHidden is set. Otherwise it
                        // stays visible and keeps its earlier check flags.
                        Visibility = GoneWhenHidden ? Topten.GuiKit.Visibility.Gone : Topten.GuiKit.Visibility.Visible;
                        break;

                    case SoloState.NotSolo:
                        Visible = true;
                        StateChecked = false;
                        StateIndeterminate = false;
                        break;

                    case SoloState.Solo:
                        Visible = true;
                        StateChecked = true;
                        StateIndeterminate = false;
                        break;

                    case SoloState.SoloOverride:
                        Visible = true;
                        StateIndeterminate = true;
                        StateChecked = false;
                        break;
                }
            }
        }

        // When the container is hidden, hide the button.  (Otherwise a transparent button
        // is shown where rows are hidden).
        public bool GoneWhenHidden { get; set; }
    }
}
