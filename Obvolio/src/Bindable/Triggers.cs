/*
 * Provides numbered custom trigger events to the binding system. Both target points end in Invoke,
 * which broadcasts a single TriggerSpecificCustomEvent carrying the event number as its parameter.
 * MapTriggerValue then routes that broadcast either to bindings on the same specific number or,
 * with the number as value, to indexed bindings. A Parameters object, created on first request,
 * enumerates, formats and parses event numbers for the specific-event points.
 */
using Obvolio.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Bindable
{
    public class Triggers : IBindingClass, IBindableValue, IBindableWithParameters, IBindableTriggerSource
    {
        public static string InvokeName = "global.triggers";

        /// <summary>
        /// The first two IDs are targets and the last two are sources.
        /// </summary>
        public enum ID
        {
            SpecificCustomEvent,
            IndexedCustomEvent,
            TriggerSpecificCustomEvent,
            TriggerIndexedCustomEvent,
        }

        ObvolioApp _application;

        /// <summary>
        /// Parameter helper for the two specific-event points, handed out by GetParameters.
        /// </summary>
        class Parameters : IBindableParameters
        {
            Triggers _owner;
            public Parameters(Triggers owner)
            {
                _owner = owner;
            }

            public IEnumerable<int> EnumParameters()
            {
                // Yields a count of 0x3FFF numbers starting at 0.
                return Enumerable.Range(0, 0x3FFF);
            }

            /// <summary>
            /// Long label for a number; FormatParameter below gives the short form, so with
            /// untranslated text 5 becomes #5.
            /// </summary>
            public string FormatParameterTransient(int param)
            {
                return string.Format(Translation.T("Custom Event {0}"), param);
            }

            public string FormatParameter(int param)
            {
                return string.Format(Translation.T("#{0}"), param);
            }

            /// <summary>
            /// Returned as is, without going through Translation.T.
            /// </summary>
            public string ChooseText => "Choose Custom Event";

            /// <summary>
            /// Accepts an integer from 0 to 0x3FFF inclusive; any other number or non-numeric text
            /// throws FormatException.
            /// </summary>
            public int ParseParameter(string str)
            {
                if (int.TryParse(str, out int param))
                {
                    if (param >= 0 && param <= 0x3FFF)
                        return param;
                }

                throw new FormatException(Translation.T("Invalid parameter"));
            }
        }

        /// <summary>
        /// Shared Parameters instance, created the first time GetParameters asks for it.
        /// </summary>
        Parameters _parameters;

        public Triggers(ObvolioApp owner)
        {
            _application = owner;
        }

        IBindingClass IBindable.Class => this;

        public string Name => InvokeName;

        public string DisplayName => Translation.T("Triggers");

        public string GetBindingPointPickerTitle(bool target)
        {
            return target ? Translation.T("Action") : Translation.T("Trigger Number");
        }

        public IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
        {
            if (targets)
            {
                yield return new BindingPoint((int)ID.SpecificCustomEvent, "specificCustomEvent", Translation.T("Specific Trigger Event"), BindingPointKind.Value) { ParameterKind = BindingPointParameterKind.Transient };
                yield return new BindingPoint((int)ID.IndexedCustomEvent, "indexedCustomEvent", Translation.T("Indexed Trigger Event"), BindingPointKind.Range);
            }

            if (sources)
            {
                yield return new BindingPoint((int)ID.TriggerSpecificCustomEvent, "triggerSpecificCustomEvent", Translation.T("On Specific Trigger"), BindingPointKind.Value) { ParameterKind = BindingPointParameterKind.Transient, IsTrigger = true };
                yield return new BindingPoint((int)ID.TriggerIndexedCustomEvent, "triggerIndexedCustomEvent", Translation.T("On Indexed Trigger"), BindingPointKind.Range) { IsTrigger = true };
            }
        }

        public IEnumerable<string> AliasNames
        {
            get
            {
                yield break;
            }
        }

        /// <summary>
        /// Broadcasts one event under TriggerSpecificCustomEvent with the number as parameter;
        /// indexed bindings are reached through MapTriggerValue, not through a separate broadcast.
        /// </summary>
        public void Invoke(int customNumber)
        {
            _application.BroadcastTrigger(InvokeName, (int)ID.TriggerSpecificCustomEvent, false, customNumber);
        }

        /// <summary>
        /// The specific event takes its number from param; the indexed event takes it from value,
        /// truncated by the int cast, so 3.9 fires event 3.
        /// </summary>
        public void SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
        {
            switch ((ID)bindingPoint)
            {
                case ID.SpecificCustomEvent:
                    {
                        Invoke(param);
                        break;
                    }

                case ID.IndexedCustomEvent:
                    {
                        Invoke((int)value);
                        break;
                    }
            }
        }

        /// <summary>
        /// Only the indexed trigger has a readable value, always 0; every other point throws.
        /// </summary>
        public float GetBindableValue(long bindingPoint)
        {
            switch ((ID)bindingPoint)
            {
                case ID.TriggerIndexedCustomEvent:
                    return 0;
            }

            throw new NotImplementedException("Triggers::GetValue()");
        }

        /// <summary>
        /// Both indexed points share the 0 to 0x3FFF range, the same bounds ParseParameter accepts.
        /// </summary>
        public VariableRange GetBindableRange(long bindingPoint)
        {
            switch ((ID)bindingPoint)
            {
                case ID.TriggerIndexedCustomEvent:
                case ID.IndexedCustomEvent:
                    return new VariableRange(0, 0x3FFF);
            }

            throw new NotImplementedException("Triggers::GetRange()");
        }


        /// <summary>
        /// Only the specific-event points take a parameter; all others get null.
        /// </summary>
        public IBindableParameters GetParameters(long bindingPoint)
        {
            switch ((ID)bindingPoint)
            {
                case ID.SpecificCustomEvent:
                case ID.TriggerSpecificCustomEvent:
                    if (_parameters == null)
                        _parameters = new Parameters(this);
                    return _parameters;
            }

            return null;
        }

        /// <summary>
        /// Name and DisplayName forward to the public members above.
        /// </summary>
        string IBindingClass.Name => Name;

        string IBindingClass.DisplayName => DisplayName;

        IEnumerable<string> IBindingClass.AliasNames
        {
            get
            {
                yield break;
            }
        }

        bool IBindingClass.IsSource => Edition.Has(Feature.boundToTransport);

        bool IBindingClass.IsTarget => true;

        int IBindingClass.GetIndexCount()
        {
            return 0;
        }

        string IBindingClass.GetIndexDisplayName(int index)
        {
            throw new System.NotImplementedException();
        }

        IEnumerable<object> IBindingClass.GetIndexValues(int index, object[] currentValues)
        {
            throw new System.NotImplementedException();
        }

        string IBindingClass.FormatIndex(int index, object indexValue, bool parsable)
        {
            throw new System.NotImplementedException();
        }

        object IBindingClass.ParseIndex(int index, string indexValue)
        {
            throw new InvalidOperationException();
        }

        IBindable IBindingClass.CreateInstance(object[] indicies)
        {
            return this;
        }

        /// <summary>
        /// Only a broadcast TriggerSpecificCustomEvent can match. A specific binding fires when its
        /// parameter equals the invoked number; an indexed binding always fires and receives the
        /// number as value. Example: Invoke(7) fires a binding on #7 but not one on #8, and gives
        /// an indexed binding the value 7.
        /// </summary>
        bool IBindableTriggerSource.MapTriggerValue(long BoundBindingPointID, int BoundParameter, long InvokedBindingPointID, int InvokedParameter, ref float value)
        {
            if (InvokedBindingPointID == (long)ID.TriggerSpecificCustomEvent)
            {
                switch ((ID)BoundBindingPointID)
                {
                    case ID.TriggerSpecificCustomEvent:
                        return BoundParameter == InvokedParameter;
                    case ID.TriggerIndexedCustomEvent:
                        value = InvokedParameter;
                        return true;
                }
            }
            return false;
        }
    }
}
