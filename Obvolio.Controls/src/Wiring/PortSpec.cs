/*
 * Identifies one port of a component by its component, port index and direction, and gives value
 * equality over those three fields through IsEqual, Equals, == and != alike. Kind and ToString ask
 * the component for the port's kind and name, choosing the input or output lookup by direction.
 */
namespace Obvolio.Wiring
{
    public class PortSpec
    {
        public Component Component;
        public int PortIndex;
        public bool InputPort;
        /// <summary>
        /// Read from the component on every access, so a null Component throws here.
        /// </summary>
        public string Kind => InputPort ? Component.InputPortKind(PortIndex) : Component.OutputPortKind(PortIndex);

        public override string ToString()
        {
            var name = InputPort ? Component.InputPortName(PortIndex) : Component.OutputPortName(PortIndex);
            return $"{Component.DisplayName} {(InputPort ? "input" : "output")} #{PortIndex} = {name}";
        }

        public bool IsEqual(PortSpec other)
        {
            if (other == null)
                return false;
            return other.Component == Component && 
                other.PortIndex == PortIndex && 
                other.InputPort == InputPort;
        }
        public override bool Equals(object obj)
        {
            return IsEqual(obj as PortSpec);
        }

        public override int GetHashCode()
        {
            // Combines the same three fields IsEqual compares, so equal specs always hash alike.
            return Component.GetHashCode() ^ PortIndex.GetHashCode() ^ InputPort.GetHashCode();
        }

        public static bool operator ==(PortSpec a, PortSpec b)
        {
            // Checks for null by reference first, so two nulls compare equal without calling
            // IsEqual on a null instance.
            if (ReferenceEquals(a, null))
                return ReferenceEquals(b, null);

            return a.IsEqual(b);
        }

        public static bool operator !=(PortSpec a, PortSpec b)
        {
            return !(a == b);
        }

    }
}
