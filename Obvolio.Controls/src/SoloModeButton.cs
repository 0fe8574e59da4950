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
                        // NoSolo hides the button; it is made gone only when GoneWhenHidden is set.
                        Visibility = GoneWhenHidden ? Topten.GuiKit.Visibility.Gone : Topten.GuiKit.Visibility.Hidden;
                        StateChecked = false;
                        StateIndeterminate = false;
                        break;

                    case SoloState.NotSolo:
                        Visibility = Topten.GuiKit.Visibility.Visible;
                        StateChecked = false;
                        StateIndeterminate = false;
                        break;

                    case SoloState.Solo:
                        Visibility = Topten.GuiKit.Visibility.Visible;
                        StateChecked = true;
                        StateIndeterminate = false;
                        break;

                    case SoloState.SoloOverride:
                        Visibility = Topten.GuiKit.Visibility.Visible;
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
