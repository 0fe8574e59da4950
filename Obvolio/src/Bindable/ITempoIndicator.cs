/*
 * Contract for tempo flash settings, with an event raised when they change.
 */
using System;

namespace Obvolio.Bindable
{
    public interface ITempoIndicator
    {
        bool EnableFlashing { get; set; }

        bool FlashTempoWhenStopped { get; set; }

        event Action FlashSettingsChanged;
    }
}
