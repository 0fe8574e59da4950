using System;

namespace Obvolio
{
    /// <summary>
    /// What the mouse wheel does over a control. Normal: the wheel scrolls and never edits.
    /// SelectWhenFocused: it edits only with Control held. Wheel/EditOnly: the application
    /// setting ("mouseWheelMode"); with them the wheel edits the control under it.
    /// </summary>
    [Flags]
    public enum MouseWheelMode
    {
        Normal = 0,
        Wheel = 1,
        EditOnly = 2,
        SelectWhenFocused = 4,
    }
}
