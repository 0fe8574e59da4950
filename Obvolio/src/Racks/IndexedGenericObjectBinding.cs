/*
 * A bindable that points at an object by rack index and object index instead of holding a
 * reference. Each read or write asks the owning binding class to resolve those indices again.
 * While any listener is attached, it registers with the app as an indexed bindable and subscribes
 * to the resolved object's UpdateDisplay event. Each update or index change compares the current
 * values with cached copies and fires a change notification only for values that differ.
 * SetBindableValue applies triggers, transport commands, preset selection, mix parameters and
 * color. GetBindableValue, GetBindableObjectValue and GetBindableRange answer numeric, text and
 * range queries for the same binding points.
 */
using Obvolio.Core;
using System;
using System.Collections.Generic;

namespace Obvolio.Racks
{
    public class IndexedGenericObjectBinding : IBindableValue, IBindable, IBindableObjectValue, IBindableValueChangeSource, IIndexedBindable
    {
        public IndexedGenericObjectBinding(IndexedGenericObjectBindingClass owner, ObvolioApp application, object rackIndex, object objectIndex)
        {
            _owner = owner;
            _application = application;
            _rackIndex = rackIndex;
            _objectIndex = objectIndex;
            // The listener count drives connection: the object is resolved and watched only while
            // something listens.
            _valueChangeSource.AnyListenersChanged = OnAnyListenersChanged;
        }

        IGenericBindableObject _connectedObject;
        IndexedGenericObjectBindingClass _owner;

        BindingValueChangeSource _valueChangeSource = new BindingValueChangeSource();
        ObvolioApp _application;
        object _rackIndex;
        object _objectIndex;

        /// <summary>
        /// The -1000 starting values fall outside every range this class reports. The first change
        /// scan therefore fires every numeric point. The null strings and the -1 color behave the
        /// same way against the "" and default values used for a missing object.
        /// </summary>
        float _prevGain = -1000;
        float _prevPan = -1000;
        float _prevFade = -1000;
        float _prevWetDry = -1000;
        float _previousSpeed = -1000;
        int _previousFileIndex = -1000;
        int _previousFileCount = -1000;
        string _previousName;
        string _previousPresetName;
        string _previousNotes;
        BasicColor _previousColor = (BasicColor)(-1);
        
        void OnAnyListenersChanged()
        {
            if (_valueChangeSource.AnyListeners)
            {
                // Connects on the first listener and disconnects when the last one goes.
                // Registration is paired with IIndexedBindable.OnObjectIndiciesChanged below,
                // which resolves the indices again.
                ObvolioApp.Instance.RegisterIndexedBindable(this);
                Connect(ResolveGenericObject());
            }
            else
            {
                ObvolioApp.Instance.RevokeIndexedBindable(this);
                Disconnect();
            }
        }

        void IIndexedBindable.OnObjectIndiciesChanged()
        {
            // The same indices may now resolve to a different object, or to none. Connect does
            // nothing if the result has not changed.
            Connect(ResolveGenericObject());
        }

        void Connect(IGenericBindableObject obj)
        {
            // An unchanged target means no resubscribe and no change scan.
            if (_connectedObject == obj)
                return;

            Disconnect();

            if (obj != null)
            {
                _connectedObject = obj;
                _connectedObject.UpdateDisplay += DetectAndFireChanges;
            }

            // Runs even when obj is null, so listeners see the defaults (0, 1 for speed, "") when
            // the indexed object disappears.
            DetectAndFireChanges();
        }

        protected void Disconnect()
        {
            if (_connectedObject!=null)
            {
                _connectedObject.UpdateDisplay -= DetectAndFireChanges;
                _connectedObject = null;
            }
        }

        void DetectAndFireChanges()
        {
            // Resolves again instead of using _connectedObject, so the values always come from
            // whatever the indices point at right now.
            var obj = ResolveGenericObject();

            var gain = obj == null ? 0 : obj.Gain;
            if (_prevGain != gain)
            {
                _prevGain = gain;
                _valueChangeSource.Fire((long)ID.Gain);
            }

            var pan = obj == null ? 0 : obj.PanPosition;
            if (_prevPan != pan)
            {
                _prevPan = pan;
                _valueChangeSource.Fire((long)ID.Pan);
            }

            var fade = obj == null ? 0 : obj.FadePosition;
            if (_prevFade != fade)
            {
                _prevFade = fade;
                _valueChangeSource.Fire((long)ID.Fade);
            }

            var wetDry = obj == null ? 0 : obj.WetDryBalance;
            if (_prevWetDry != wetDry)
            {
                _prevWetDry = wetDry;
                _valueChangeSource.Fire((long)ID.WetDry);
            }

            // A missing object reports speed 1, not 0, unlike the other numeric values.
            var speed = obj == null ? 1 : obj.Speed;
            if (_previousSpeed != speed)
            {
                _previousSpeed = speed;
                _valueChangeSource.Fire((long)ID.Speed);
            }

            var fileIndex = obj == null ? 0 : obj.SelectedPreset;
            var fileCount = obj == null ? 0 : obj.PresetCount;
            // Both cached values are updated before anything fires. The indexed point depends only
            // on the selected index. The scaled point depends on the index and the count, so a
            // change in count alone fires only the scaled point.
            bool changedPresetIndexPerformed = fileIndex != _previousFileIndex;
            bool changedPresetCount = fileCount != _previousFileCount;
            _previousFileCount = fileCount;
            _previousFileIndex = fileIndex;
            if (changedPresetIndexPerformed)
            {
                _valueChangeSource.Fire((long)ID.SelectPresetByProgram);
            }
            if (changedPresetIndexPerformed || changedPresetCount)
            {
                _valueChangeSource.Fire((long)ID.SelectPresetScaled);
            }


            var presetName = obj == null ? "" : obj.SelectedPresetName;
            if (presetName != _previousPresetName)
            {
                _previousPresetName = presetName;
                _valueChangeSource.Fire((long)ID.SelectedPresetName);
            }

            var name = obj == null ? "" : obj.DisplayName;
            if (name != _previousName)
            {
                _previousName = name;
                _valueChangeSource.Fire((long)ID.Name);
            }

            var notes = obj == null ? "" : obj.Notes;
            if (notes != _previousNotes)
            {
                _previousNotes = notes;
                _valueChangeSource.Fire((long)ID.Notes);
            }

            var color = obj == null ? default(BasicColor) : obj.Color;
            if (color != _previousColor)
            {
                _previousColor = color;
                _valueChangeSource.Fire((long)ID.Color);
            }
        }

        /// <summary>
        /// The numeric value of each member, cast to long, is the binding-point id used in every
        /// switch below. Reordering the members changes those ids.
        /// </summary>
        enum ID
        {
            SelectPresetScaled,
            SelectPresetByProgram,
            NextPreset,
            PreviousPreset,

            Gain,
            Speed,
            Fade,
            Pan,
            WetDry,

            Play,
            Pause,
            Stop,
            PlayPause,
            PlayStop,

            Suspend,
            Bypass,

            Name,
            SelectedPresetName,
            Notes,

            Color,
        }
        string IBindable.DisplayName
        {
            get
            {
                return ObjectIndex.Format("Rack", _rackIndex, "Object", _objectIndex);
            }
        }

        string IBindable.GetBindingPointPickerTitle(bool target)
        {
            return Translation.T("Control");
        }

        IBindingClass IBindable.Class
        {
            get
            {
                return _owner;
            }
        }


        IGenericBindableObject ResolveGenericObject()
        {
            return _owner.ResolveObject(_rackIndex, _objectIndex);
        }

        /// <summary>
        /// Gain, mix, speed, preset selection and color are always listed. Next and previous preset
        /// and the transport commands are listed only when targets are requested. The name,
        /// preset-name and notes points are listed only when sources are requested.
        /// </summary>
        IEnumerable<BindingPoint> IBindable.GetBindingPoints(bool sources, bool targets)
        {
            yield return new BindingPoint((long)ID.Gain, "gain", Translation.T("Gain"), BindingPointKind.GainSourceOnly);
            yield return new BindingPoint((long)ID.WetDry, "wetDry", Translation.T("Wet/Dry"), BindingPointKind.NormalizedSourceOnly);
            yield return new BindingPoint((long)ID.Pan, "pan", Translation.T("Pan"), BindingPointKind.NormalizedSourceOnly);
            yield return new BindingPoint((long)ID.Fade, "fade", Translation.T("Fade"), BindingPointKind.NormalizedSourceOnly);
            yield return new BindingPoint((long)ID.Speed, "speed", Translation.T("Speed"), BindingPointKind.NormalizedSourceOnly);
            
            if (targets)
            {
                yield return new BindingPoint((long)ID.NextPreset, "nextPreset", Translation.T("Next Preset"), BindingPointKind.TriggerTargetOnly);
                yield return new BindingPoint((long)ID.PreviousPreset, "previousPreset", Translation.T("Previous Preset"), BindingPointKind.TriggerTargetOnly);
            }

            yield return new BindingPoint((long)ID.SelectPresetScaled, "selectPresetScaled", Translation.T("Select Preset Scaled"), BindingPointKind.NormalizedSourceOnly);
            yield return new BindingPoint((long)ID.SelectPresetByProgram, "selectPresetByProgram", Translation.T("Select Preset Indexed"), BindingPointKind.Program);

            if (sources)
            {
                yield return new BindingPoint((long)ID.SelectedPresetName, "selectedPresetName", Translation.T("Selected Preset Name"), BindingPointKind.ObjectValueSourceOnly);
                yield return new BindingPoint((long)ID.Name, "name", Translation.T("Name"), BindingPointKind.ObjectValueSourceOnly);
                yield return new BindingPoint((long)ID.Notes, "notes", Translation.T("Comments"), BindingPointKind.ObjectValueSourceOnly);
            }

            if (targets)
            {
                yield return new BindingPoint((long)ID.Play, "play", Translation.T("Play"), BindingPointKind.TriggerTargetOnly);
                yield return new BindingPoint((long)ID.Pause, "pause", Translation.T("Pause"), BindingPointKind.TriggerTargetOnly);
                yield return new BindingPoint((long)ID.Stop, "stop", Translation.T("Stop"), BindingPointKind.TriggerTargetOnly);
                yield return new BindingPoint((long)ID.PlayPause, "playPause", Translation.T("Play/Pause"), BindingPointKind.NormalizedTargetOnly);
                yield return new BindingPoint((long)ID.PlayStop, "playStop", Translation.T("Play/Stop"), BindingPointKind.NormalizedTargetOnly);
            }

            yield return new BindingPoint((long)ID.Color, "color", Translation.T("Color"), BindingPointKind.IndexedSourceAndTarget);
        }

        void IBindableValue.SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
        {
            var obj = ResolveGenericObject();

            if (obj == null)
                return;

            // Transport points act only when the resolved object is a MediaPlayer. For other
            // objects those ids match no case in the second switch, so they have no effect.
            var mediaPlayer = obj as MediaPlayer;

            if (mediaPlayer != null)
            {
                switch ((ID)bindingPoint)
                {
                    case ID.Play:
                        mediaPlayer.Play();
                        break;

                    case ID.Pause:
                        mediaPlayer.Pause();
                        break;

                    case ID.Stop:
                        mediaPlayer.StopPlay();
                        break;

                    case ID.PlayPause:
                        // A negative value toggles based on the current state. Otherwise values
                        // above 0.5 play and values of 0.5 or below pause, e.g. 0.5 pauses and
                        // 0.51 plays.
                        if (value < 0)
                        {
                            if (mediaPlayer.TransportState == Core.TransportState.Playing)
                                mediaPlayer.Pause();
                            else
                                mediaPlayer.Play();
                        }
                        else
                        {
                            if (value > 0.5f)
                                mediaPlayer.Play();
                            else
                                mediaPlayer.Pause();
                        }
                        break;

                    case ID.PlayStop:
                        // Same rule as PlayPause, with stop in place of pause.
                        if (value < 0)
                        {
                            if (mediaPlayer.TransportState == Core.TransportState.Playing)
                                mediaPlayer.StopPlay();
                            else
                                mediaPlayer.Play();
                        }
                        else
                        {
                            if (value > 0.5f)
                                mediaPlayer.Play();
                            else
                                mediaPlayer.StopPlay();
                        }
                        break;
                }
            }

            switch ((ID)bindingPoint)
            {
                case ID.SelectPresetScaled:
                    {
                        // With no presets there is nothing to select, so the method returns.
                        if (obj == null || obj.PresetCount < 1)
                            return;

                        // Maps the value onto 0..count-1 and truncates after adding 0.49. With 5
                        // presets, 0.6 gives 2.4 + 0.49 = 2.89, which becomes 2. A value of 0.63
                        // gives 2.52 + 0.49 = 3.01, which becomes 3.
                        var index = (int)(value * (obj.PresetCount - 1) + 0.49);
                        obj.SelectedPreset = index;
                        break;
                    }

                case ID.SelectPresetByProgram:
                    {
                        if (obj == null)
                            break;

                        // The float is truncated to a preset index, e.g. 3.9 gives 3. Indices
                        // outside 0..count-1 are ignored.
                        var index = (int)value;
                        if (index >= 0 && index < obj.PresetCount)
                            obj.SelectedPreset = index;
                        break;
                    }

                case ID.NextPreset:
                    {
                        // Stops at the last preset and does not wrap around.
                        int nextIndex = obj.SelectedPreset + 1;
                        if (nextIndex < obj.PresetCount)
                        {
                            obj.SelectedPreset = nextIndex;
                        }
                        break;
                    }

                case ID.PreviousPreset:
                    {
                        // Stops at the first preset and does not wrap around.
                        int nextIndex = obj.SelectedPreset - 1;
                        if (nextIndex >= 0)
                        {
                            obj.SelectedPreset = nextIndex;
                        }
                        break;
                    }

                case ID.Gain:
                    obj.Gain = value;
                    break;

                case ID.WetDry:
                    obj.WetDryBalance = value;
                    break;

                case ID.Pan:
                    obj.PanPosition = value;
                    break;

                case ID.Fade:
                    obj.FadePosition = value;
                    break;

                case ID.Speed:
                    obj.Speed = value;
                    break;

                case ID.Color:
                    {
                        // Values from 0 to 15 are accepted and truncated, e.g. 3.7 becomes color
                        // 3. Anything outside that range is ignored.
                        if (value >= 0 && value <= 15)
                            obj.Color = (BasicColor)(int)value;
                    }
                    break;
            }
        }

        /// <summary>
        /// A missing object reads as 0. Ids with no numeric value, such as the triggers and names,
        /// throw NotImplementedException.
        /// </summary>
        public float GetBindableValue(long bindingPoint)
        {
            IGenericBindableObject obj = ResolveGenericObject();
            if (obj == null)
                return 0;

            switch ((ID)bindingPoint)
            {
                case ID.Gain:
                    return obj.Gain;

                case ID.WetDry:
                    return obj.WetDryBalance;

                case ID.Pan:
                    return obj.PanPosition;

                case ID.Fade:
                    return obj.FadePosition;

                case ID.Speed:
                    return obj.Speed;

                case ID.SelectPresetScaled:
                    return Binding.SafeNormalize(obj.SelectedPreset, obj.PresetCount);

                case ID.SelectPresetByProgram:
                    return obj.SelectedPreset;

                case ID.Color:
                    return (int)obj.Color;

                default:
                    throw new NotImplementedException("GenericObject::GetBindableValue()");
            }
        }

        /// <summary>
        /// A missing object reads as an empty string. Only Name, SelectedPresetName and Notes have
        /// text values. Any other id throws.
        /// </summary>
        object IBindableObjectValue.GetBindableObjectValue(long bindingPoint)
        {
            IGenericBindableObject obj = ResolveGenericObject();
            if (obj == null)
                return "";

            switch ((ID)bindingPoint)
            {
                case ID.Name:
                    return obj.DisplayName;

                case ID.SelectedPresetName:
                    return obj.SelectedPresetName;

                case ID.Notes:
                    return obj.Notes;

                default:
                    throw new NotImplementedException("GenericObject::GetBindableObjectValue()");
            }
        }

        /// <summary>
        /// Gain, the triggers, the transport points and the text points have no range here and
        /// reach the throw below.
        /// </summary>
        public VariableRange GetBindableRange(long bindingPoint)
        {
            switch ((ID)bindingPoint)
            {
                case ID.WetDry:
                    return new VariableRange(0, 1);

                case ID.Pan:
                    return new VariableRange(-1, 1);

                case ID.Fade:
                    return new VariableRange(-1, 1);

                case ID.Speed:
                    return new VariableRange(-0.1f, 5);

                case ID.SelectPresetScaled:
                    return new VariableRange(0, 1);

                case ID.Color:
                    return new VariableRange(0, 14);
            }

            throw new NotImplementedException("GenericObject::GetRange");
        }

        public BindingValueChangeSource ValueChangeSource
        {
            get
            {
                return _valueChangeSource;
            }
        }
    }
}
