/*
 * Wraps a native MIDI filter made of an ordered list of items, sitting between an upstream MIDI
 * source and whatever consumes its output. The constructor's list callbacks keep the native item
 * list in step with Items and report every change through OnModified, which also recomputes
 * IsActive. The monitor sources are fetched from the native side on first use and cached.
 * MoveStateTo passes the native state and the upstream link to another filter.
 */
using Topten.JsonKit;
using System;
using System.Linq;

namespace Obvolio.Core
{
    public class MidiFilter : ExecutionNode, IMidiSource, IJsonLoaded
    {
        public System.Action Modified;
        public System.Action IsActiveChanged;

        /// <summary>
        /// KeepInstance makes JSON loading reuse this list instead of replacing it, so the
        /// callbacks attached in the constructor stay on it.
        /// </summary>
        [Json("items", KeepInstance=true)]
        ObservableList<MidiFilterItem> _items = new ObservableList<MidiFilterItem>();

        bool _isActive;
        IMidiSource _midiSource;
        IMidiFilterAutomationTarget _automationTarget;
        MidiSource _learnMonitorSource;
        MidiSource _postMonitorSource;
        MidiSource _preMonitorSource;
        MidiFilterItem _learnItem;

        public MidiFilter() : base(Interop.Construct(ObjectID.MidiFilter))
        {
            _items.onItemAdded = (pos, item) =>
            {
                // The native insert uses the same position as the managed list, so the native
                // items keep the same order.
                InsertItem(pos, item.Handle);
                item.Owner = this;
                OnModified();
            };

            _items.onItemRemoved = (pos, item) =>
            {
                RemoveItem(pos);
                item.Owner = null;
                OnModified();
            };

            _items.onItemMoved = (from, to) =>
            {
                MoveItem(from, to);
                OnModified();
            };

            // The native filter is enabled only when the edition has the Filters feature;
            // otherwise SetEnabled is never sent.
            if (Edition.Has(Feature.Filters))
            {
                Invoke((uint)InvokeID.SetEnabled, true);
            }
        }

        public void OnModified()
        {
            // Modified is raised before IsActive is recomputed, so its handlers see the old
            // IsActive. An empty list makes IsActive false.
            if (Modified != null)
                Modified();
            IsActive = _items.Any(x => x.Enabled);
        }

        public Boolean IsActive 
        {
            get { return _isActive; }
            set
            {
                // IsActiveChanged is raised only when the value really changes, so assigning the
                // same value twice is silent.
                if (_isActive != value)
                {
                    _isActive = value;
                    if (IsActiveChanged != null)
                        IsActiveChanged();
                }
            }
        }

        public ObservableList<MidiFilterItem> Items
        {
            get { return _items; }
        }

        enum InvokeID
        {
            SetMidiSource = 0,
            AsMidiSource = 1,
            GetLearnMonitorSource = 2,
            GetPreMonitorSource = 3,
            GetPostMonitorSource = 4,
            SetLearnItem = 5,
            SetAutomationTarget = 6,
            MoveStateTo = 7,
            ReadInputActivity = 8,
            ReadOutputActivity = 9,
            SetEnabled = 10,
        }

        public IMidiSource MidiSource
        {
            get { return _midiSource; }
            set 
            {
                if (_midiSource != null)
                {
                    // The old source is detached before the new one is linked. A null source sends
                    // a zero handle.
                    _midiSource.ClearTarget();
                }

                _midiSource = value;
                Invoke((uint)InvokeID.SetMidiSource, _midiSource==null ? IntPtr.Zero : _midiSource.SetTarget(this));
            }
        }

        public IMidiFilterAutomationTarget AutomationTarget
        {
            get { return _automationTarget; }
            set { _automationTarget = value; Invoke((uint)InvokeID.SetAutomationTarget, value == null ? IntPtr.Zero : value.ItfHandle); }
        }

        public MidiSource LearnMonitorSource
        {
            get
            {
                // Created on first read and reused after that. The same lazy pattern is used by
                // the two properties below.
                if (_learnMonitorSource == null)
                {
                    _learnMonitorSource = new MidiSource(this, Invoke((uint)InvokeID.GetLearnMonitorSource));
                }
                return _learnMonitorSource;
            }
        }

        public MidiSource PostMonitorSource
        {
            get
            {
                if (_postMonitorSource == null)
                {
                    _postMonitorSource = new MidiSource(this, Invoke((uint)InvokeID.GetPostMonitorSource));
                }
                return _postMonitorSource;
            }
        }

        public MidiSource PreMonitorSource
        {
            get
            {
                if (_preMonitorSource == null)
                {
                    _preMonitorSource = new MidiSource(this, Invoke((uint)InvokeID.GetPreMonitorSource));
                }
                return _preMonitorSource;
            }
        }

        public MidiFilterItem LearnItem
        {
            get { return _learnItem; }
            // HandleSafe is used for the handle, so no managed check is made before the call.
            set { _learnItem = value; Invoke((uint)InvokeID.SetLearnItem, value.HandleSafe()); }
        }

        public void MoveStateTo(MidiFilter other)
        {
            // The native state moves first. Then only the managed reference to the source moves to
            // the other filter; neither ClearTarget nor SetTarget is called on the source.
            Invoke((uint)InvokeID.MoveStateTo, other.Handle);

            other._midiSource = this._midiSource;
            this._midiSource = null;
        }

        public MidiActivityLevel ReadInputActivity()
        {
            // The native integer result is cast straight to the activity enum.
            return (MidiActivityLevel)(int)Invoke((uint)InvokeID.ReadInputActivity);
        }

        public MidiActivityLevel ReadOutputActivity()
        {
            return (MidiActivityLevel)(int)Invoke((uint)InvokeID.ReadOutputActivity);
        }

        #region IMidiSource

        IntPtr IMidiSource.SetTarget(object target)
        {
            _midiTarget = target;
            return Invoke((uint)InvokeID.AsMidiSource);
        }

        void IMidiSource.ClearTarget()
        {
            _midiTarget = null;
        }

        #endregion

        public object ClientData { get; set; }

        private object _midiTarget;

        #region IJsonLoaded
        void IJsonLoaded.OnJsonLoaded(IJsonReader r)
        {
            // After a JSON load, every item's Owner is set to this filter.
            _items.ForEach(x => x.Owner = this);
        }
        #endregion
    }
}
