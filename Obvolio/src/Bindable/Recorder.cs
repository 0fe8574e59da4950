/*
 * Exposes the application's recorder as a binding class with three switch points: recording
 * on/off, auto-record on/off, and pinning the first entry of the recording set. Controller input
 * arrives through SetBindableValue, which turns a float into a start/stop call or a flag
 * assignment. GetBindableValue reads the recording and auto-record states back. The constructor
 * subscribes to the recorder's change events and re-raises them through the shared
 * BindingValueChangeSource, so bound sources can refresh. The object acts as both the binding
 * class and its single instance, because CreateInstance and Class both return this.
 */
using System;
using System.Collections.Generic;
using Obvolio.Core;
using Obvolio.Bindable;
using Topten.GuiKit;
using Obvolio.Recordings;

namespace Obvolio.Bindable
{
	public class Recorder : IBindingClass, IBindableValue, IBindableValueChangeSource
	{
        /// <summary>
        /// Set once in the constructor. Its Recorder is read on every get and set, and its Song
        /// gates SetBindableValue.
        /// </summary>
        ObvolioApp _application;

        public Recorder(ObvolioApp owner)
        {
            _application = owner;
            // Every recorder state change is reported on the record toggle point, even when
            // nothing is bound to it.
            _application.Recorder.RecorderStateChanged += () =>
            {
                _valueChangeSource.Fire((int)ID.ToggleRecording);
            };
            // Auto-record changes are reported on their own point, so a controller bound to only
            // one of the two switches is notified only for that switch.
            _application.Recorder.EnableAutoRecordChanged += () =>
            {
                _valueChangeSource.Fire((int)ID.ToggleAutoRecord);
            };
        }

        public enum ID
        {
            ToggleRecording,
            ToggleAutoRecord,
            TogglePin,
        }

        /// <summary>
        /// Negative values toggle; otherwise above 0.5 turns the switch on and 0.5 or below turns
        /// it off. With no song loaded nothing happens.
        /// </summary>
        public void SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
        {
            if (_application.Song == null)
                return;

            var recorder = _application.Recorder;

            switch ((ID)bindingPoint)
            {
                case ID.ToggleRecording:
                    if (value < 0)
                    {
                        if (recorder.IsRecording)
                            recorder.StopRecording();
                        else
                            recorder.StartRecording();
                    }
                    else
                    {
                        // Positive values set the state absolutely instead of toggling. For
                        // example, 0.7 always calls StartRecording and 0.3 always calls
                        // StopRecording, so sending the same value twice does not flip the state.
                        if (value > 0.5f)
                            recorder.StartRecording();
                        else
                            recorder.StopRecording();
                    }
                    break;

                case ID.ToggleAutoRecord:
                    if (value < 0)
                    {
                        // This toggle reads the current flag. Sending -1 twice therefore returns
                        // auto-record to where it started.
                        recorder.EnableAutoRecord = !recorder.EnableAutoRecord;
                    }
                    else
                    {
                        recorder.EnableAutoRecord = value > 0.5f;
                    }
                    break;

                case ID.TogglePin:
                    // Reads the recording set through the static instance, not the owner passed to
                    // the constructor, and acts on the entry at index 0 only.
                    var rset = ObvolioApp.Instance.RecordingSet;
                    // With no recording set or an empty one, a pin request is dropped without any
                    // effect.
                    if (rset != null && rset.Recordings.Count > 0)
                    {
                        var rec = rset.Recordings[0];
                        if (value < 0)
                        {
                            rset.SetRecordingPinned(rec, !rec.Pinned);
                        }
                        else
                        {
                            rset.SetRecordingPinned(rec, value > 0.5f);
                        }
                    }
                    break;
            }
        }


        public float GetBindableValue(long bindingPoint)
        {
            var recorder = _application.Recorder;

            switch ((ID)bindingPoint)
            {
                case ID.ToggleRecording:
                    // Pin state cannot be read back, so TogglePin falls through to the exception
                    // below.
                    return recorder.IsRecording ? 1 : 0;

                case ID.ToggleAutoRecord:
                    return recorder.EnableAutoRecord ? 1 : 0;
            }

            // Also reached for any bindingPoint that is not one of the enum values.
            throw new NotImplementedException("Transport::GetValue()");
        }

        public VariableRange GetBindableRange(long bindingPoint)
        {
            // No point on this class declares a range, so every call throws.
            throw new NotImplementedException("Transport::GetRange()");
        }


        // IBindingClass
        public static string ClassName = "global.recorder";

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

        /// <summary>
        /// Whether this class can act as a source depends on an edition feature, while targets are
        /// always offered.
        /// </summary>
        bool IBindingClass.IsSource
        {
            get { return Edition.Has(Feature.BindingsToRacks); }
        }

        bool IBindingClass.IsTarget
        {
            get { return true; }
        }

        /// <summary>
        /// No index parameters are defined, so CreateInstance returns this same object whatever
        /// array it is given.
        /// </summary>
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
            get { return Translation.T("Recorder"); }
        }

        BindingValueChangeSource _valueChangeSource = new BindingValueChangeSource();
        /// <summary>
        /// This is the same source the constructor's event handlers fire into. Bound sources
        /// subscribe here to learn when a point's value changed.
        /// </summary>
        public BindingValueChangeSource ValueChangeSource
        {
            get { return _valueChangeSource; }
        }

        public string GetBindingPointPickerTitle(bool target)
        {
            // This title is a fixed string and is not passed through Translation.T, unlike the
            // display names.
            return "Assign To";
        }

        /// <summary>
        /// The two state switches are listed whatever the flags are. The pin point is listed only
        /// when targets are requested, which fits GetBindableValue having no value to report for
        /// it.
        /// </summary>
        public IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
        {
            yield return new BindingPoint((long)ID.ToggleRecording, "toggleRecording", Translation.T("Record Start/Stop"), BindingPointKind.Switch);
            yield return new BindingPoint((long)ID.ToggleAutoRecord, "toggleAutoRecord", Translation.T("Auto Record On/Off"), BindingPointKind.Switch);
            
            if (targets)
                yield return new BindingPoint((long)ID.TogglePin, "togglePin", Translation.T("Pin/Unpin Last Recording"), BindingPointKind.Switch);
        }



    }
}
