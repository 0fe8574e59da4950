using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    /// <summary>
    /// A connection from a source port of a routable object (the Owner) to a port of another
    /// object in the same container, named by kind and name. The route manager resolves the
    /// target (ResolvedTarget, RouteFlags) and connects and disconnects it while re-routing.
    /// A route with a name is also a binding class of its rack.
    /// </summary>
    public abstract class Route : IObjectWithDescription, IBindingClass, IBindableValue, IBindableValueChangeSource, IJsonWriting
    {
        /// <summary>
        /// Binding point ids of the base route; subclasses number theirs from 100.
        /// </summary>
        public enum RouteBindingPoint
        {
            Enabled = 1,
        }

        /// <summary>
        /// Unique within the owner's routes (checked by the owner when the route is added); part
        /// of the route's state id.
        /// </summary>
        [Json("uniqueId")]
        public int UniqueID;

        [Json("name")]
        string _name;

        [Json("enabled")]
        bool _enabled = true;

        [Json("sourcePort")]
        protected internal string _sourcePort;

        [Json("targetKind")]
        protected internal RoutableObjectKind _targetKind;

        [Json("targetName")]
        protected internal string _targetName;

        [Json("targetPort")]
        protected internal string _targetPort;

        [Json("userNotes")]
        string _userNotes;

        protected BindingValueChangeSource _valueChangeSource = new BindingValueChangeSource();

        RoutableObject _owner;
        RouteState _state;

        #region JSON

        /// <summary>
        /// The "kind" key names the subclass, so routes read through the base class (an object's
        /// route list, a source route) are created as MIDI or audio routes.
        /// </summary>
        void IJsonWriting.OnJsonWriting(IJsonWriter w)
        {
            w.WriteKey("kind");
            w.WriteStringLiteral(this is MidiRoute ? "midi" : "audio");
        }

        public static void RegisterJson()
        {
            Json.RegisterTypeFactory(typeof(Route), (r, key) =>
            {
                if (key != "kind")
                    return null;

                return r.ReadLiteral(literal => (string)literal switch
                {
                    "midi" => new MidiRoute(),
                    "audio" => new AudioRoute(),
                    _ => throw new InvalidDataException(string.Format("Unknown route kind: '{0}'", literal)),
                });
            });
        }

        #endregion

        #region Owner

        /// <summary>
        /// The object the route comes from; set by the owner's route list when the route is added
        /// and cleared when it is removed.
        /// </summary>
        public RoutableObject Owner
        {
            get { return _owner; }
            set
            {
                if (_owner == value)
                    return;

                if (_owner != null)
                    OnDetached();

                _owner = value;

                if (_owner != null)
                    OnAttached();
            }
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetached()
        {
            Detached?.Invoke();
        }

        /// <summary>
        /// The owner was renamed: only the description changes.
        /// </summary>
        public void OwnerRenamed(string newName)
        {
            FireChanged();
        }

        #endregion

        #region Properties

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value)
                    return;
                _name = value;
                OnChanged();
            }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value)
                    return;
                Reroute("route enabled changed", () => _enabled = value);
                OnEnabledChanged();
                OnChanged();
                _valueChangeSource.Fire((long)RouteBindingPoint.Enabled);
            }
        }

        public string SourcePort
        {
            get { return _sourcePort; }
            set
            {
                if (_sourcePort == value)
                    return;
                Reroute("route source changed", () => _sourcePort = value);
                OnChanged();
            }
        }

        public RoutableObjectKind TargetKind
        {
            get { return _targetKind; }
            set
            {
                if (_targetKind == value)
                    return;
                Reroute("route target changed", () => _targetKind = value);
                OnTargetNameChanged();
                OnChanged();
            }
        }

        public string TargetName
        {
            get { return _targetName; }
            set
            {
                if (_targetName == value)
                    return;
                Reroute("route target changed", () => _targetName = value);
                OnTargetNameChanged();
                OnChanged();
            }
        }

        public string TargetPort
        {
            get { return _targetPort; }
            set
            {
                if (_targetPort == value)
                    return;
                Reroute("route target changed", () => _targetPort = value);
                OnChanged();
            }
        }

        public string UserNotes
        {
            get { return _userNotes; }
            set
            {
                if (_userNotes == value)
                    return;
                _userNotes = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Sets the whole target in one re-route.
        /// </summary>
        public void SetTarget(RoutableObjectKind kind, string name, string port)
        {
            Reroute("route target changed", () =>
            {
                _targetKind = kind;
                _targetName = name;
                _targetPort = port;
            });
            OnTargetNameChanged();
            OnChanged();
        }

        /// <summary>
        /// Runs a change inside an update of the owning container, so the route manager
        /// reconnects the route when it ends. Unowned routes just take the change.
        /// </summary>
        void Reroute(string reason, Action change)
        {
            var container = _owner?.Owner;
            if (container == null)
            {
                change();
                return;
            }

            container.StartUpdate(reason);
            try
            {
                change();
            }
            finally
            {
                container.EndUpdate();
            }
        }

        protected virtual void OnEnabledChanged()
        {
        }

        protected virtual void OnTargetNameChanged()
        {
        }

        /// <summary>
        /// A different target in some saved state (see the subclasses).
        /// </summary>
        public virtual bool IsMultiTargeted => false;

        /// <summary>
        /// The state manager of the subclass (null for a route without states).
        /// </summary>
        public IStateManager StateManager => (this as IObjectWithState)?.StateManager;

        #endregion

        #region Resolution

        /// <summary>
        /// Set by the container when it resolves its routes, and by the route manager around a
        /// re-route (the Old values are what was connected before it).
        /// </summary>
        public RouteFlags RouteFlags { get; internal set; }
        public RouteFlags OldRouteFlags { get; internal set; }
        public RoutableObject ResolvedTarget { get; internal set; }
        public RoutableObject OldResolvedTarget { get; internal set; }
        public string ResolvedTargetPort { get; internal set; }
        public string OldResolvedTargetPort { get; internal set; }
        public string OldSourcePort { get; internal set; }

        /// <summary>
        /// What the last resolution made of the route.
        /// </summary>
        public RouteState State => _state;

        /// <summary>
        /// Works out the route's state from its flags; the display is told when it changes.
        /// </summary>
        public void UpdateState()
        {
            RouteState state;
            if ((RouteFlags & RouteFlags.ErrorFlags) != 0)
                state = RouteState.Error;
            else if ((RouteFlags & RouteFlags.RouteDisabled) != 0)
                state = RouteState.Disabled;
            else if ((RouteFlags & RouteFlags.DontConnect) != 0)
                state = RouteState.Inactive;
            else
                state = RouteState.Active;

            if (state == _state)
                return;

            _state = state;
            FireChanged();
        }

        /// <summary>
        /// True if the route's target is one of the given objects.
        /// </summary>
        public bool DoesRouteToAny(IEnumerable<RoutableObject> objects)
        {
            return objects.Any(x => x.Kind == _targetKind && x.Name == _targetName);
        }

        /// <summary>
        /// An object was renamed: a route that targets it follows the new name. Returns whether
        /// the route changed.
        /// </summary>
        public virtual bool ObjectRenamed(RoutableObjectKind kind, string oldName, string newName)
        {
            if (_targetKind != kind || _targetName != oldName)
                return false;

            _targetName = newName;
            OnTargetNameChanged();
            FireChanged();
            return true;
        }

        /// <summary>
        /// The target as shown to the user, e.g. "Piano - MIDI In".
        /// </summary>
        public string FormatTarget()
        {
            var target = _owner?.Owner?.FindObject(_targetKind, _targetName);
            if (target == null)
                return string.Format("{0} - {1}", _targetName, _targetPort);

            return this is MidiRoute ? target.FormatMidiTarget(_targetPort) : target.FormatAudioTarget(_targetPort);
        }

        string FormatSource()
        {
            if (_owner == null)
                return _sourcePort;

            return this is MidiRoute ? _owner.FormatMidiSource(_sourcePort) : _owner.FormatAudioSource(_sourcePort);
        }

        #endregion

        #region Connection

        /// <summary>
        /// Called by the route manager to connect the source port to a port of the target. The
        /// subclasses make the connection and then call the base, which tells the target.
        /// </summary>
        public virtual void Connect(string sourcePort, RoutableObject o, string port)
        {
            o.OnSourceRoutesChanged();
        }

        /// <summary>
        /// First step of a disconnect: the connection fades out.
        /// </summary>
        public virtual void StartDisconnect(string sourcePort, RoutableObject o, string port)
        {
        }

        /// <summary>
        /// Last step of a disconnect: the connection is removed.
        /// </summary>
        public virtual void FinishDisconnect(string sourcePort, RoutableObject o, string port)
        {
            o.OnSourceRoutesChanged();
        }

        public virtual void AllSoundsOff()
        {
        }

        #endregion

        #region Change notification

        /// <summary>
        /// The route changed: it is shown again and its owner marked modified.
        /// </summary>
        public void OnChanged()
        {
            FireChanged();
            OnModified();
        }

        protected void FireChanged()
        {
            DescriptionChanged?.Invoke();
            _owner?.Owner?.OnRouteUpdateDisplay(this);
        }

        protected void OnModified()
        {
            _owner?.OnModified(true, ModifySource.Route);
        }

        #endregion

        #region IObjectWithDescription

        /// <summary>
        /// The route's name, or else "source → target".
        /// </summary>
        public string Description
        {
            get
            {
                if (!string.IsNullOrEmpty(_name))
                    return _name;
                return string.Format("{0} → {1}", FormatSource(), FormatTarget());
            }
        }

        public event Action DescriptionChanged;

        public event Action Detached;

        #endregion

        #region Bindable

        public string DisplayName => Description;

        public string GetBindingPointPickerTitle(bool target)
        {
            return target ? Translation.T("Target Parameter") : Translation.T("Source Parameter");
        }

        public virtual IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
        {
            yield return new BindingPoint((long)RouteBindingPoint.Enabled, "enabled", Translation.T("Enabled"), BindingPointKind.Switch);
        }

        public virtual void SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
        {
            if (bindingPoint == (long)RouteBindingPoint.Enabled)
                Enabled = value >= 0.5f;
        }

        public virtual float GetBindableValue(long bindingPoint)
        {
            if (bindingPoint == (long)RouteBindingPoint.Enabled)
                return Enabled ? 1 : 0;
            return 0;
        }

        public virtual VariableRange GetBindableRange(long bindingPoint)
        {
            if (bindingPoint == (long)RouteBindingPoint.Enabled)
                return new VariableRange(0, 1);
            return VariableRange.None;
        }

        public BindingValueChangeSource ValueChangeSource => _valueChangeSource;

        IBindingClass IBindable.Class => this;

        string IBindingClass.Name => "route." + _name;

        IEnumerable<string> IBindingClass.AliasNames
        {
            get { yield break; }
        }

        bool IBindingClass.IsSource => true;

        bool IBindingClass.IsTarget => true;

        int IBindingClass.GetIndexCount()
        {
            return 0;
        }

        string IBindingClass.GetIndexDisplayName(int index)
        {
            throw new InvalidOperationException();
        }

        IEnumerable<object> IBindingClass.GetIndexValues(int index, object[] currentValues)
        {
            throw new InvalidOperationException();
        }

        string IBindingClass.FormatIndex(int index, object indexValue, bool parsable)
        {
            throw new InvalidOperationException();
        }

        object IBindingClass.ParseIndex(int index, string indexValue)
        {
            throw new InvalidOperationException();
        }

        IBindable IBindingClass.CreateInstance(object[] indicies)
        {
            return this;
        }

        #endregion
    }
}
