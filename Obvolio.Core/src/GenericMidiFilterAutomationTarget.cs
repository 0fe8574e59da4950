/*
 * Base for automation targets implemented in C#. The native object is given a callback that
 * delivers a parameter id and value to the abstract OnAutomationEventById. Subclasses also supply
 * parameter names by id.
 */
using System;
using System.Collections.Generic;

namespace Obvolio.Core
{
    public abstract class GenericMidiFilterAutomationTarget : ExecutionNode, IMidiFilterAutomationTarget
    {
        public GenericMidiFilterAutomationTarget() : base(Interop.Construct(ObjectID.GenericMidiFilterAutomationTarget, IntPtr.Zero))
        {
            // Hold a reference to the C# callback to prevent it being garbage collected
            _callback = new ActionLongDouble(OnAutomationEventById);
            Invoke((int)InvokeID.SetCallback, _callback);
        }

        public abstract string GetParameterNameById(long id);
        public abstract IEnumerable<KeyValuePair<long, string>> GetParametersById();



        private void _OnAutomationEvent(int id, float value)
        {
            OnAutomationEventById(id, value);
        }

        public abstract void OnAutomationEventById(long id, double value);

        IntPtr IMidiFilterAutomationTarget.ItfHandle
        {
            get
            {
                // The interface handle is fetched from the native object on each access.
                return Invoke((int)InvokeID.AsIMidiFilterAutomationTarget);
            }
        }

        /// <summary>
        /// The order of the members sets the ids sent through Invoke.
        /// </summary>
        enum InvokeID
        {
            AsIMidiFilterAutomationTarget,
            SetCallback,
        }

        ActionLongDouble _callback;
    }
}
