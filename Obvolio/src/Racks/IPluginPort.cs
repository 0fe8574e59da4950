/*
 * A plugin port: its owning Plugin, name, direction, and whether it is MIDI.
 */
namespace Obvolio.Racks
{
    public interface IPluginPort
    {
        Plugin Owner { get; }

        string Name { get; }

        bool IsInput { get; }

        bool IsMidi { get; }
    }
}
