/*
 * Common surface of a bindable object: presets, display name, selected preset name, notes, color,
 * and settable gain, wet/dry balance, pan, fade and speed, plus an UpdateDisplay event.
 */
using System;

namespace Obvolio.Racks
{
    public interface IGenericBindableObject
    {
        int PresetCount { get; }

        int SelectedPreset { get; set; }

        string DisplayName { get; }

        string SelectedPresetName { get; }

        string Notes { get; }

        float Gain { get; set; }

        float WetDryBalance { get; set; }

        float PanPosition { get; set; }

        float FadePosition { get; set; }

        float Speed { get; set; }

        BasicColor Color { get; set; }

        event Action UpdateDisplay;
    }
}
