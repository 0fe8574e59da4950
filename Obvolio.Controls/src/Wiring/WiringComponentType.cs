/*
 * Marks a wiring component as normal, or as input ports or output ports.
 */
namespace Obvolio.Wiring
{
    public enum WiringComponentType
    {
        Normal,
        InputPorts,
        OutputPorts,
    }
}
