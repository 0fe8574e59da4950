/*
 * A 22×22 toggle button that shows a run mode through its checked and indeterminate states and is
 * left out of tab order. When clicked, it reports the requested mode through Click. A click does
 * not change RunMode or Failed itself. The owner has to set them for the display to change.
 */
using System;
using Topten.GuiKit;

namespace Obvolio
{
    public class RunModeButton : Button
    {
        public RunModeButton() : base("")
        {
            ThemeClass = "RunModeButton";
            Width = 22;
            Height = 22;
            TabStop = false;
            TakesFocusOnClick = false;
        }


        bool _failed;
        /// <summary>
        /// The flag is copied into the error state. While it is set, every click requests
        /// RunningAPi.
        /// </summary>
        public bool Failed
        {
            get
            {
                return _failed;
            }
            set
            {
                _failed = value;
                StateError = _failed;
            }
        }

        RunMode _runMode;
        public RunMode RunMode
        {
            get
            {
                return _runMode;
            }
            set
            {
                _runMode = value;

                // Update button state to reflect mode
                switch (_runMode)
                {
                    // None clears both states, WaitingForFirstCall shows checked and
                    // indeterminate, and RunningAPi shows checked only.
                    case RunMode.None:
                        StateIndeterminate = false;
                        StateChecked = false;
                        break;

                    case RunMode.WaitingForFirstCall:
                        StateIndeterminate = true;
                        StateChecked = true;
                        break;

                    case RunMode.RunningAPi:
                        StateChecked = true;
                        StateIndeterminate = false;
                        break;
                }
            }
        }

        public Action<RunMode> Click;

        public override void OnClick()
        {
            if (_failed)
            {
                Click?.Invoke(RunMode.RunningAPi);
            }
            else
            {
                // Holding Alt while clicking either active mode requests None. Without Alt,
                // RunningAPi and WaitingForFirstCall request each other, and None requests
                // RunningAPi.
                switch (_runMode)
                {
                    case RunMode.RunningAPi:
                        Click?.Invoke(Keyboard.IsKeyPressed(Keys.Alt) ? RunMode.None : RunMode.WaitingForFirstCall);
                        break;

                    case RunMode.WaitingForFirstCall:
                        Click?.Invoke(Keyboard.IsKeyPressed(Keys.Alt) ? RunMode.None : RunMode.RunningAPi);
                        break;

                    case RunMode.None:
                        Click?.Invoke(RunMode.RunningAPi);
                        break;
                }
            }

            base.OnClick();
        }

        protected override void OnFocusPresenceChanged()
        {
            base.OnFocusPresenceChanged();
        }
    }
}
