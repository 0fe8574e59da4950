/*
 * A wiring-view component whose ports come from the arrays given to its constructor; counts follow
 * the array lengths and every input and output reports kind "audio".
 */
using Obvolio.Wiring;

namespace ControlsExample
{
    /// <summary>A wiring-view component with named audio ports.</summary>
    class DemoComponent : Component
    {
        readonly string _name;
        readonly string[] _inputs;
        readonly string[] _outputs;

        public DemoComponent(string name, string[] inputs, string[] outputs)
        {
            _name = name;
            _inputs = inputs;
            _outputs = outputs;
        }

        public override string DisplayName => _name;
        public override int InputPortCount => _inputs.Length;
        /// <summary>
        /// The index goes straight into the array, so an out-of-range index throws
        /// IndexOutOfRangeException.
        /// </summary>
        public override string InputPortName(int index) => _inputs[index];
        public override string InputPortKind(int index) => "audio";
        public override int OutputPortCount => _outputs.Length;
        public override string OutputPortName(int index) => _outputs[index];
        public override string OutputPortKind(int index) => "audio";
    }
}
