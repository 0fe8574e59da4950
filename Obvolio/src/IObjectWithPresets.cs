/*
 * Contract for objects with a preset count, a selectable preset index and preset names.
 */
namespace Obvolio
{
    public interface IObjectWithPresets
    {
        int PresetCount { get; }

        int SelectedPreset { get; set; }

        string GetPresetName(int preset);
    }
}
