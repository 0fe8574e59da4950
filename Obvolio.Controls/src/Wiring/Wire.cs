namespace Obvolio.Wiring
{
    /// <summary>
    /// A connection is identified by port name and kind, not by index; Component.IndexOfInputPort
    /// and IndexOfOutputPort map these back to indices.
    /// </summary>
    public class Wire : Element
    {
        public Wire()
        {
        }

        /// <summary>
        /// Curve insets default to 10 here. The parameterless constructor leaves them at 0.
        /// </summary>
        public Wire(Component source, string sourcePort, Component target, string targetPort, string kind)
        {
            SourceComponent = source;
            SourcePort = sourcePort;
            TargetComponent = target;
            TargetPort = targetPort;
            Kind = kind;
            StartCurveInset = 10;
            EndCurveInset = 10;
        }

        /// <summary>
        /// Gets and sets the source component of this wire
        /// </summary>
        public virtual Component SourceComponent
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the target component of this wire
        /// </summary>
        public virtual Component TargetComponent
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the port name on the source component that this wire is connected to
        /// </summary>
        public virtual string SourcePort
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the port name on the target component that this wire is connected to
        /// </summary>
        public virtual string TargetPort
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the target kind of this wire
        /// </summary>
        public virtual string Kind
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the inset distance of the curve where it joins the start component
        /// </summary>
        public virtual double StartCurveInset
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the inset distance of the curve where it joins the end component
        /// </summary>
        public virtual double EndCurveInset
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets whether the wire is disabled
        /// </summary>
        public virtual bool IsDisabled
        {
            get;
            set;
        }
    }
}
