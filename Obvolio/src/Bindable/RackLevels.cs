/*
 * Binds a rack's levels and actions. The input, output and outer gains are readable and writable
 * values. Load, unload and the custom button are source events, and reset, save and resend are
 * target actions. The constructor subscribes to the rack's gain-change and custom-button events.
 * Each gain handler compares the new gain with the last one seen and notifies through
 * _valueChangeSource only on a real change. Custom-button listeners are kept per button index from
 * 0 to 2, and they are invoked when the rack raises CustomButton with that index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Bindable;
using Obvolio.Racks;
using Obvolio.Core;
using Topten.GuiKit;

namespace Obvolio.Bindable
{
	public class RackLevels : IBindingClass, IBindableValue, IBindableValueChangeSource, IBindableWithParameters, IBindableEventSource
	{
        Obvolio.Racks.Rack _rack;

        public const string ClassName = "rack";

        public enum ID
        {
            OutputGain,
            InputGain,
            ExternalGain,
            TriggerLoad,
            TriggerUnload,
            CustomButton,
            Reset,
            Save,
            ResendAll,
        }

        /// <summary>
        /// These hold the last gain reported to value-change listeners. They start at 1, the same
        /// fallback the handlers use when there is no rack.
        /// </summary>
        float _oldInputGain = 1;
        float _oldOutputGain = 1;
        float _oldExternalGain = 1;

        /// <summary>
        /// _valueChangeSource is a field initializer, so it exists before these handler calls.
        /// Running the handlers once syncs the baselines, and it fires a change at once for any
        /// gain that is not 1.
        /// </summary>
        public RackLevels(Obvolio.Racks.Rack owner)
        {
            _rack = owner;
            _rack.InputPorts.InputGainChanged += OnInputGainChanged;
            _rack.OutputPorts.OutputGainChanged += OnOutputGainChanged;
            _rack.ExternalGainChanged += OnExternalGainChanged;
            _rack.CustomButton += OnCustomButton;
            OnInputGainChanged();
            OnOutputGainChanged();
            OnExternalGainChanged();
        }

        private void OnInputGainChanged()
        {
            float NewInputGain = _rack != null ? _rack.InputPorts.InputGain : 1f;
            // The notification fires only when the value differs. A change from 1 to 0.5 notifies
            // once, and a repeated 0.5 does not.
            if (NewInputGain != _oldInputGain)
            {
                _valueChangeSource.Fire((int)ID.InputGain);
                _oldInputGain = NewInputGain;
            }
        }

        private void OnOutputGainChanged()
        {
            float NewOutputGain = _rack != null ? _rack.OutputPorts.OutputGain : 1f;
            if (NewOutputGain != _oldOutputGain)
            {
                _valueChangeSource.Fire((int)ID.OutputGain);
                _oldOutputGain = NewOutputGain;
            }
        }

        private void OnExternalGainChanged()
        {
            float NewExternalGain = _rack != null ? _rack.ExternalGain : 1f;
            if(NewExternalGain != _oldExternalGain)
            {
                _valueChangeSource.Fire((int)ID.ExternalGain);
                _oldExternalGain = NewExternalGain;
            }
        }

        // IBindingClass
        string IBindingClass.Name
        {
            get { return ClassName; }
        }

        string IBindingClass.DisplayName
        {
            get { return DisplayName; }
        }

        IEnumerable<string> IBindingClass.AliasNames
        {
            get { yield break; }
        }

        bool IBindingClass.IsSource
        {
            // The rack offers source bindings only when the edition has the rack-bindings feature,
            // while it is always a target.
            get { return Edition.Has(Feature.BindingsToRacks); }
        }

        bool IBindingClass.IsTarget
        {
            get { return true; }
        }

        int IBindingClass.GetIndexCount()
        {
            return 0;
        }

        string IBindingClass.GetIndexDisplayName(int index)
        {
            throw new NotImplementedException();
        }

        IEnumerable<object> IBindingClass.GetIndexValues(int index, object[] currentValues)
        {
            throw new NotImplementedException();
        }

        string IBindingClass.FormatIndex(int index, object indexValue, bool parsable)
        {
            throw new NotImplementedException();
        }

        object IBindingClass.ParseIndex(int index, string indexValue)
        {
            throw new InvalidOperationException();
        }

        IBindable IBindingClass.CreateInstance(object[] indicies)
        {
            return this;
        }

        // IBindable
        IBindingClass IBindable.Class
        {
            get { return this; }
        }

        // Public
        public string DisplayName
        {
            get { return Translation.T("Rack"); }
        }

        public string GetBindingPointPickerTitle(bool target)
        {
            return target ? Translation.T("Target Parameter") : Translation.T("Trigger");
        }

        /// <summary>
        /// The gain points are listed whatever the flags. The events come only when sources is
        /// requested, and the actions only when targets is, with Reset further gated by edition.
        /// </summary>
        public IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
        {
            yield return new BindingPoint((long)ID.OutputGain, "outputGain", Translation.T("Output Gain"), BindingPointKind.Gain);
            yield return new BindingPoint((long)ID.ExternalGain, "externalGain", Translation.T("Output Gain (Outer)"), BindingPointKind.Gain);
            yield return new BindingPoint((long)ID.InputGain, "inputGain", Translation.T("Input Gain"), BindingPointKind.Gain);
            if (sources)
            {
                yield return new BindingPoint((long)ID.TriggerLoad, "triggerLoad", Translation.T("On Load"), BindingPointKind.Event) { IsTrigger = true };
                yield return new BindingPoint((long)ID.TriggerUnload, "triggerUnload", Translation.T("On Unload"), BindingPointKind.Event) { IsTrigger = true };
                // The optional parameter picks the button 0 to 2 (see CustomButtonParameters).
                // Register takes its button index from sourceController.
                yield return new BindingPoint((long)ID.CustomButton, "customButton", Translation.T("On Custom Button"), BindingPointKind.Event) { ParameterKind = BindingPointParameterKind.Optional, IsEvent = true};
            }
            if (targets)
            {
                if (Edition.Has(Feature.ResetRackButton))
                    yield return new BindingPoint((long)ID.Reset, "reset", Translation.T("Reset"), BindingPointKind.Event);
                
                yield return new BindingPoint((long)ID.Save, "save", Translation.T("Save Rack"), BindingPointKind.Event);
                yield return new BindingPoint((long)ID.ResendAll, "resendAll", Translation.T("Re-send Bound Values"), BindingPointKind.Event);
            }
        }

        public IEnumerable<string> AliasNames
        {
            get { yield break; }
        }

        BindingValueChangeSource _valueChangeSource = new BindingValueChangeSource();
        public BindingValueChangeSource ValueChangeSource
        {
            get { return _valueChangeSource; }
        }

        /// <summary>
        /// timeStamp and param are not used. IDs without a case, such as the triggers and
        /// CustomButton, do nothing here.
        /// </summary>
        public void SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
        {
            switch ((ID)bindingPoint)
            {
                case ID.OutputGain:
                    // First throws if the rack holds no ExternalOutputPorts object. The same goes
                    // for ExternalInputPorts in the input case.
                    _rack.Objects.OfType<ExternalOutputPorts>().First().OutputGain = value;
                    break;

                case ID.InputGain:
                    _rack.Objects.OfType<ExternalInputPorts>().First().InputGain = value;
                    break;

                case ID.ExternalGain:
                    _rack.ExternalGain = value;
                    break;

                case ID.Reset:
                    _rack.ResetCurrentState();
                    break;

                case ID.Save:
                    // A failed save is written to the log and does not propagate to the binding
                    // that triggered it.
                    try
                    {
                        _rack.Save();
                    }
                    catch (Exception x)
                    {
                        Log.Exception("Saving rack " + _rack.DisplayName, x);
                    }
                    break;

                case ID.ResendAll:
                    _rack.Bindings.ResendAll();
                    break;
            }
        }


        /// <summary>
        /// Only the three gains can be read; any other ID reaches the throw below.
        /// </summary>
        public float GetBindableValue(long bindingPoint)
        {
            switch ((ID)bindingPoint)
            {
                case ID.OutputGain:
                    return _rack.Objects.OfType<ExternalOutputPorts>().First().OutputGain;

                case ID.InputGain:
                    return _rack.Objects.OfType<ExternalInputPorts>().First().InputGain;

                case ID.ExternalGain:
                    return _rack.ExternalGain;
            }

            throw new NotImplementedException("RackLevels::GetValue");
        }

        public VariableRange GetBindableRange(long bindingPoint)
        {
            throw new NotImplementedException("RackLevels::GetRange()");
        }

        /// <summary>
        /// Only CustomButton has a parameter picker, and a new one is built on each call. Every
        /// other point returns null.
        /// </summary>
        public IBindableParameters GetParameters(long bindingPoint)
        {
            switch ((ID)bindingPoint)
            {
                case ID.CustomButton:
                    return new CustomButtonParameters();
            }

            return null;
        }

        // Parameters:
        // 0 = custom 1
        // 1 = custom 2
        // 2 = custom 3
        Dictionary<int, List<IBindableEventListener>> _customButtonListeners;

        /// <summary>
        /// The stored parameter runs from 0 to 2 and is shown from 1 to 3, so parameter 1 formats
        /// as "Button 2".
        /// </summary>
        class CustomButtonParameters : IBindableParametersPopup
        {
            public string ParameterPopupTitle
            {
                get { return Translation.T("Select Button"); }
            }

            public IEnumerable<int> EnumParameters()
            {
                return Enumerable.Range(0, 3);
            }

            public string FormatParameter(int param)
            {
                return string.Format(Translation.T("Button {0}"), param + 1);
            }

            public string FormatParameterTransient(int param)
            {
                return string.Format(Translation.T("Button {0}"), param + 1);
            }

            /// <summary>
            /// Only the stored zero-based text parses. "2" gives 2, while "3" or "Button 1" throws
            /// FormatException.
            /// </summary>
            public int ParseParameter(string str)
            {
                int i32;
                if (int.TryParse(str, out i32))
                {
                    if (i32 >= 0 && i32 <= 2)
                        return i32;
                }

                throw new FormatException(Translation.T("Invalid parameter"));
            }
        }

        /// <summary>
        /// Only the button index in sourceController is kept, and bindingPoint and name are
        /// ignored. An index outside 0 to 2 is silently dropped. Registering the same listener
        /// twice makes it fire twice.
        /// </summary>
        void IBindableEventSource.Register(long bindingPoint, int sourceController, string name, IBindableEventListener listener)
        {
            if (sourceController < 0 || sourceController > 2)
                return;

            if (_customButtonListeners == null)
            {
                _customButtonListeners = new Dictionary<int, List<IBindableEventListener>>();
            }

            List<IBindableEventListener> listeners;
            if (!_customButtonListeners.TryGetValue(sourceController, out listeners))
            {
                listeners = new List<IBindableEventListener>();
                _customButtonListeners.Add(sourceController, listeners);
            }

            listeners.Add(listener);
        }

        void IBindableEventSource.Revoke(IBindableEventListener listener)
        {
            if (_customButtonListeners == null)
                return;

            foreach (var i in _customButtonListeners)
            {
                // List.Remove takes out only the first matching entry in each button's list.
                i.Value.Remove(listener);
            }
        }

        /// <summary>
        /// The index comes from the rack's CustomButton event. Nothing happens if no listener was
        /// ever registered or the index has none.
        /// </summary>
        private void OnCustomButton(int index)
        {
            if (_customButtonListeners == null)
                return;

            List<IBindableEventListener> listeners;
            if (_customButtonListeners.TryGetValue(index, out listeners))
            {
                foreach (var i in listeners)
                {
                    i.OnInvokeBinding();
                }
            }
        }


    }
}
