using System;

namespace Obvolio.Wiring
{
    public abstract class Element
    {
        protected Element()
        {
        }

    }

    public abstract class Component : Element
    {
        protected Component()
        {
        }

        /// <summary>
        /// Gets the display name of the component
        /// </summary>
        public abstract string DisplayName
        {
            get;
        }

        /// <summary>
        /// Gets the type of the component
        /// </summary>
        public virtual WiringComponentType Type
        {
            // Normal unless a subclass overrides it.
            get { return WiringComponentType.Normal; }
        }

        // Ports
        /// <summary>
        /// Gets the number of input ports on the component
        /// </summary>
        public virtual int InputPortCount
        {
            // The base component has no ports. Subclasses overriding the count must also override
            // the name and kind methods, or IndexOfInputPort only matches a null name and kind.
            get { return 0; }
        }

        /// <summary>
        /// Returns the name of an input port
        /// </summary>
        /// <param name="index">The index of the input port</param>
        /// <returns>The name of the port</returns>
        public virtual string InputPortName(int index)
        {
            return null;
        }

        /// <summary>
        /// Get the kind of an input port
        /// </summary>
        /// <param name="index">The index of the input port</param>
        /// <returns>The kind of the port</returns>
        public virtual string InputPortKind(int index)
        {
            return null;
        }

        /// <summary>
        /// Gets the number of output ports on the component
        /// </summary>
        public virtual int OutputPortCount
        {
            get { return 0; }
        }

        /// <summary>
        /// Returns the name of an output port
        /// </summary>
        /// <param name="index">The index of the output port</param>
        /// <returns>The name of the port</returns>
        public virtual string OutputPortName(int index)
        {
            return null;
        }

        /// <summary>
        /// Get the kind of an output port
        /// </summary>
        /// <param name="index">The index of the output port</param>
        /// <returns>The kind of the port</returns>
        public virtual string OutputPortKind(int index)
        {
            return null;
        }


        /// <summary>
        /// Gets and sets the background color of the component
        /// </summary>
        public virtual BasicColor Color
        {
            get;
            set;
        }

        /// <summary>
        /// The virtual Position may be redirected by subclasses; WorkPosition is a plain stored
        /// value next to it.
        /// </summary>
        public virtual Topten.GuiKit.Vector Position
        {
            get;
            set;
        }

        public Topten.GuiKit.Vector WorkPosition
        {
            get;
            set;
        }

        // Vertical offsets of the ports of an environment-port component in its port area, by
        // port index; 0 means the port has not been placed yet.
        System.Collections.Generic.Dictionary<int, double> _portOffsets = new System.Collections.Generic.Dictionary<int, double>();

        public virtual double GetOffsetOfPort(int portIndex)
        {
            return _portOffsets.TryGetValue(portIndex, out var offset) ? offset : 0;
        }

        public virtual void SetOffsetOfPort(int portIndex, double offset)
        {
            _portOffsets[portIndex] = offset;
        }


        /// <summary>
        /// Returns the first port that matches both kind and name, or -1. Both are compared with
        /// string ==, so the match is case-sensitive.
        /// </summary>
        public int IndexOfInputPort(string name, string kind)
        {
            for (int i=0; i<InputPortCount; i++)
            {
                if (InputPortKind(i) == kind && InputPortName(i) == name)
                    return i;
            }
            return -1;
        }

        public int IndexOfOutputPort(string name, string kind)
        {
            for (int i = 0; i < OutputPortCount; i++)
            {
                if (OutputPortKind(i) == kind && OutputPortName(i) == name)
                    return i;
            }
            return -1;
        }
    }
}
