/*
 * Base class for objects that own outgoing routes and sit inside a RouteContainer owner. Its
 * observable route list has add, remove and move callbacks that give each route a unique ID, set
 * the route's Owner and forward every change to the owning container. Most state changes (name,
 * color, expanded flag, solo state) end in OnUpdateDisplay, which raises a local event and reports
 * this object's index to the owner. Routing lifecycle and port-provider members are virtual with
 * empty or default results for subclasses to override, and only the connect and disconnect hooks
 * keep state. For JSON, an extra "kind" key is written, and a registered factory reads it back to
 * choose which concrete subclass to create.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Topten.JsonKit;
using Obvolio.Utils;

namespace Obvolio.Racks
{
    /// <summary>
    /// The base class for all types that can have routings
    /// </summary>
    public abstract class RoutableObject : IJsonWriting, IObjectWithBasicColor
    {
        /// <summary>
        /// Static counter shared by every instance: each new object takes the current value and
        /// then increments it, so RTIDs start at 1 per process. They are not serialized and are
        /// used only in ToString.
        /// </summary>
        static int nextRTID = 1;
        public int RTID = nextRTID++;

        /// <summary>
        /// Represents a kind of routable object. (for serialization and UI purposes)
        /// </summary>
        public abstract RoutableObjectKind Kind { get; }

        /// <summary>
        /// Per-object counter handed to Unique.Check whenever a route is added; it is saved with
        /// the object, so a loaded object resumes from the stored value rather than 1.
        /// </summary>
        [JsonAttribute("nextUniqueID")]
        public int nextUniqueID = 1;

        /// <summary>
        /// Serialized as "uniqueId"; nothing in this class assigns it.
        /// </summary>
        [JsonAttribute("uniqueId")]
        public int UniqueID;

        internal bool NeedsClose;

        public RoutableObject()
        {
            // Runs before the route is inserted, so the IDs collected from _routes do not include
            // the new item; Unique.Check receives both the route's ID and the counter by reference
            // and may rewrite either. The owner hears about the add before the list changes.
            _routes.onItemAdding = (pos, item) =>
            {
                Unique.Check(ref item.UniqueID, ref nextUniqueID, _routes.Select(x => x.UniqueID));
                if (Owner != null)
                    Owner.OnRouteAdding(this, pos, item);
            };

            _routes.onItemAdded = (pos, item) =>
            {
                // The route's Owner is set after insertion but before the container is told, so
                // its handler already sees the route attached to this object.
                item.Owner = this;
                if (Owner != null)
                    Owner.OnRouteAdded(this, pos, item);
            };

            _routes.onItemRemoving = (pos, item) =>
            {
                if (Owner != null)
                    Owner.OnRouteRemoving(this, pos, item);
            };

            _routes.onItemRemoved = (pos, item) =>
            {
                if (Owner != null)
                    Owner.OnRouteRemoved(this, pos, item);
                // Cleared only after the container's removed handler has run, so that handler can
                // still reach this object through the route's Owner.
                item.Owner = null;
            };

            _routes.onItemMoved = (from, to) =>
            {
                if (Owner != null)
                    Owner.OnRouteMoved(this, from, to);
            };
        }

        [JsonAttribute("wiringPositionX")]
        public double WiringPositionX { get; set; }

        [JsonAttribute("wiringPositionY")]
        public double WiringPositionY { get; set; }

        public event Action PortsChanged;

        /// <summary>
        /// An event fired when this object needs to update the UI display of itself
        /// </summary>
        public event Action UpdateDisplay;

        /// <summary>
        /// An event fired when the SourceRoutes list has been modified
        /// </summary>
        public event Action SourceRoutesChanged;

        /// <summary>
        /// Called when the user presses the panic button
        /// </summary>
        public virtual void AllSoundsOff()
        {
            // Nothing by default
        }

        /// <summary>
        /// Opens all the editors associated with this object
        /// </summary>
        public virtual void OpenEditors()
        {
        }


        /// <summary>
        /// Closes all the editors associated with this object
        /// </summary>
        public virtual void CloseEditors()
        {
        }


        /// <summary>
        /// Called by subclasses to notify that the object needs to update it's display in the UI.
        /// </summary>
        public virtual void OnUpdateDisplay()
        {
            // Subscribers to UpdateDisplay run first; the owner is then told using this object's
            // current position in its Objects list.
            if (UpdateDisplay != null)
                UpdateDisplay();

            if (Owner!=null)
            {
                int index = Owner.Objects.IndexOf(this);
                Owner.OnObjectUpdateDisplay(index, this);
            }

        }

        /// <summary>
        /// Called by subclasses when the list of ports available for routing has chagned
        /// </summary>
        public virtual void OnPortsChanged()
        {
            if (PortsChanged != null)
                PortsChanged();
            // The local event fires before the owner is notified; with no owner only the local
            // subscribers hear the change.
            if (Owner != null)
                Owner.OnObjectPortsChanged(this);
        }

        public virtual void OnModified(bool notifyParentSong, ModifySource source)
        {
            // Without an owner the modification is not recorded anywhere.
            if (Owner!=null)
                Owner.SetModified(notifyParentSong, source);
        }

        /// <summary>
        /// Called by the routing server to trigger the SourceRoutesChanged event
        /// </summary>
        public void OnSourceRoutesChanged()
        {
            if (SourceRoutesChanged != null)
                SourceRoutesChanged();
        }

        /// <summary>
        /// Re-entrancy guard for DoesRouteTo, set while this object is part of the walk in
        /// progress.
        /// </summary>
        bool _circularRouteCheck;

        /// <summary>
        /// Checks if a routable item routes (either directly or via intermediate objects) to another
        /// </summary>
        /// <param name="other">The other routable item</param>
        public bool DoesRouteTo(RoutableObject other, Route ignoring)
        {
            // Reaching an object already in the walk counts as a match, so cycles report true.
            // Example: A routes to B and B routes back to A; A.DoesRouteTo(C) visits B, B revisits
            // A, finds the flag set and returns true.
            if (_circularRouteCheck)
                return true;

            _circularRouteCheck = true;
            try
            {
                // Direct route?
                if (this == other)
                    return true;

                // Check rout source
                if (Owner == null)
                    return false;

                // Follows each route depth-first and passes the same ignoring route down, so that
                // route is skipped at every level, not only here.
                foreach (var route in _routes)
                {
                    if (route == ignoring)
                        continue;

                    // Targets are resolved by kind and name through the owner; a route whose
                    // target cannot be found adds nothing to the walk.
                    var target = Owner.FindObject(route.TargetKind, route.TargetName);
                    if (target != null)
                    {
                        if (target.DoesRouteTo(other, ignoring))
                            return true;
                    }
                }

                return false;
            }
            finally
            {
                // Clears the guard on every exit, including the early returns and exceptions, so
                // the next query starts fresh.
                _circularRouteCheck = false;
            }
        }

        /// <summary>
        /// Gets the name used when constructing the source route list in RoutingServer
        /// </summary>
        public virtual string SourceRouteQualifyingName
        {
            get { return this.Name; }
        }

        /// <summary>
        /// KeepInstance makes JsonKit load into the existing list instead of replacing it, so the
        /// callbacks wired in the constructor stay attached after loading.
        /// </summary>
        [JsonAttribute("routes", KeepInstance=true)]
        private Core.ObservableList<Route> _routes = new Core.ObservableList<Route>();

        public Core.ObservableList<Route> Routes
        {
            get { return _routes; }
        }

        [JsonAttribute("name")]
        private string _name;

        public string Name
        {
            get { return _name; }
            set
            {
                // With an owner, assigning the same name returns early with no display update.
                // ThrowIfExists runs before _name changes, so a collision leaves the old name in
                // place.
                if (Owner != null)
                {
                    if (_name == value)
                        return;

                    // Check collision
                    Owner.ThrowIfExists(this.Kind, value);

                    var old_name = _name;
                    _name = value;

                    Owner.OnObjectRenamed(this, old_name);
                }
                else
                {
                    // Without an owner there is no collision or equality check, and even an
                    // unchanged name raises the display and name-changed notifications.
                    _name = value;
                }

                OnUpdateDisplay();
                OnNameChanged();
            }
        }

        public string QualifiedName
        {
            get
            {
                // Inside a Rack with a primary host, the host's qualified name is prefixed with a
                // newline, recursively. For example, a host named "Piano" with no parent and an
                // object named "Reverb" give "Piano\nReverb".
                var rack = Owner as Rack;
                if (rack != null && rack.PrimaryHost != null)
                    return rack.PrimaryHost.QualifiedName + "\n" + Name;
                return Name;
            }
        }

        private RouteContainer _owner;

        /// <summary>
        /// Can the user rename this object
        /// </summary>
        public virtual bool CanUserRename
        {
            get { return false; }
        }


        /// <summary>
        /// Can the user move this object
        /// </summary>
        public virtual bool CanUserMove
        {
            get { return false; }
        }

        /// <summary>
        /// For WiringUI.BoundRoutableObject
        /// </summary>
        public string Description
        {
            get { return Name; }
        }

        public event Action DescriptionChanged;

        protected virtual void OnNameChanged()
        {
            if (DescriptionChanged != null)
                DescriptionChanged();
        }

        /// <summary>
        /// For WiringUI.RoutableObjectContainer
        /// </summary>
        public RouteContainer Owner
        {
            get { return _owner; }
            set
            {
                // OnDetaching runs while _owner still holds the old container. Moving straight
                // from one owner to another skips it and calls only OnAttached.
                if (value == null && _owner != null)
                {
                    // Owner changing to null
                    Core.Log.WriteLine(string.Format("{0} detaching", this));
                    OnDetaching();
                }


                _owner = value;

                if (value != null)
                {
                    Core.Log.WriteLine(string.Format("{0} attaching", this));
                    // Called after the field is assigned, so overrides can already use Owner and
                    // Environment.
                    OnAttached();
                }
            }
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
            if (Detached != null)
                Detached();
        }

        public event Action Detached;


        public string FullName
        {
            get
            {
                return string.Format("{0}.{1}", Kind, Name);
            }
        }

        bool _routesConnected;
        public bool RoutesConnected => _routesConnected;

        bool _forceStop;
        /// <summary>
        /// False while ReconnectRoutes forces a stop, or whenever the subclass reports it is
        /// unavailable.
        /// </summary>
        public bool ShouldConnectRoutes => IsAvailableForRouting && !_forceStop;

        /// <summary>
        /// Forces the routes to be disconnected/reconnected
        /// </summary>
        /// <remarks>Useful for starting/stopping media for audio simulator</remarks>
        public void ReconnectRoutes()
        {
            // RoutesConnected being true implies an owner was present when routes connected; Owner
            // is used below without a null check.
            if (!_routesConnected)
            {
                // Not connected, no need to do anything
                return;
            }

            // Two separate update passes: the first ends with ShouldConnectRoutes false, so the
            // object is dropped from routing; the second restores the flag so it is connected
            // again.
            Owner.StartUpdate("reconnect routes (disconnect)");
            _forceStop = true;
            Owner.EndUpdate();

            Owner.StartUpdate("reconnect routes (connect)");
            _forceStop = false;
            Owner.EndUpdate();
        }





        /// <summary>
        /// Gets whether this object is available for routing
        /// </summary>
        public abstract bool IsAvailableForRouting { get; }

        /// <summary>
        /// Gets the environment that owns this object
        /// </summary>
        public Environment Environment
        {
            get
            {
                if (Owner != null)
                    return Owner.Environment;
                else
                    return null;
            }
        }


        public event Action ProcessingWillStop;
        public event Action ProcessingDidStop;

        public virtual void OnRouteOperationWillStart()
        {
        }

        public virtual void OnRoutesWillConnect()
        {
            // Marked connected as connection begins, before OnRoutesDidConnect.
            _routesConnected = true;
        }

        public virtual void OnRoutesWillDisconnect()
        {
            // Lets subscribers stop processing before the routes are torn down.
            ProcessingWillStop?.Invoke();
        }

        public virtual void OnRouteOperationDidStart()
        {
        }

        public virtual void OnRerouteAnimationStarting()
        {
        }

        public virtual void OnRerouteAnimationFinished()
        {
        }

        public virtual void OnRouteOperationWillFinish()
        {
        }

        public virtual void OnRoutesDidConnect()
        {
        }

        public virtual void OnRoutesDidDisconnect()
        {
            // The flag is cleared before ProcessingDidStop fires, so handlers see RoutesConnected
            // as false.
            _routesConnected = false;
            ProcessingDidStop?.Invoke();
        }

        public virtual void OnRoutesDidDisconnectFinal()
        {
        }

        public virtual void OnRouteOperationDidFinish()
        {
        }

        [JsonAttribute("displayExpanded")]
        bool _displayExpanded = true;

        public bool DisplayExpanded
        {
            get { return _displayExpanded; }
            set
            {
                // No equality check: every assignment triggers a display update.
                _displayExpanded = value;
                OnUpdateDisplay();
            }
        }

        public virtual void Open()
        {
        }

        public virtual void WillClose()
        {
        }

        public virtual void Close()
        {
        }


        public virtual void OnWillSave(string filename)
        {
        }

        public virtual void OnDidLoad(string filename)
        {
        }

        public virtual bool IsMidiSourceAlreadyTransposed(string source)
        {
            // Defaults to true; subclasses override it per source name.
            return true;
        }

        #region IPortProvider Members

        /// <summary>
        /// Port-provider defaults: name lists are empty and lookups return null, so a subclass
        /// without ports exposes nothing to routing or binding.
        /// </summary>
        public virtual IEnumerable<string> GetMidiSources(bool viewFiltered)
        {
            return Enumerable.Empty<string>();
        }

        public virtual IEnumerable<string> GetMidiTargets(bool viewFiltered)
        {
            return Enumerable.Empty<string>();
        }

        public virtual IEnumerable<string> GetAudioSources(bool viewFiltered)
        {
            return Enumerable.Empty<string>();
        }

        public virtual IEnumerable<string> GetAudioTargets(bool viewFiltered)
        {
            return Enumerable.Empty<string>();
        }

        public virtual Core.MidiRouter GetMidiSource(string name)
        {
            return null;
        }

        public virtual Core.MidiControllerHook GetMidiSourceControllerHook(string name)
        {
            return null;
        }

        public virtual Core.MidiControllerHook GetMidiTargetControllerHook(string name)
        {
            return null;
        }

        public virtual Core.MidiMuxer GetMidiTarget(string name)
        {
            return null;
        }

        public virtual Core.IAudioSource GetAudioSource(string name)
        {
            return null;
        }

        public virtual Core.AudioMixer GetAudioTarget(string name)
        {
            return null;
        }

        public virtual IEnumerable<string> AliasesForMidiSource(string name)
        {
            return Enumerable.Empty<string>();
        }

        public virtual IEnumerable<string> AliasesForMidiTarget(string name)
        {
            return Enumerable.Empty<string>();
        }

        public virtual IEnumerable<string> AliasesForAudioSource(string name)
        {
            return Enumerable.Empty<string>();
        }

        public virtual IEnumerable<string> AliasesForAudioTarget(string name)
        {
            return Enumerable.Empty<string>();
        }

        public virtual string ResolveMidiSource(string name)
        {
            return null;
        }

        public virtual string ResolveMidiTarget(string name)
        {
            return null;
        }

        public virtual string ResolveAudioSource(string name)
        {
            return null;
        }

        public virtual string ResolveAudioTarget(string name)
        {
            return null;
        }

        public virtual string FormatMidiSource(string target)
        {
            // Joins the object's name and the port name; for example "Synth" and "Out 1" give
            // "Synth - Out 1". The three Format methods below behave the same way.
            return string.Format("{0} - {1}", Name, target);
        }

        public virtual string FormatMidiTarget(string target)
        {
            return string.Format("{0} - {1}", Name, target);
        }

        public virtual string FormatAudioSource(string target)
        {
            return string.Format("{0} - {1}", Name, target);
        }

        public virtual string FormatAudioTarget(string target)
        {
            return string.Format("{0} - {1}", Name, target);
        }
        #endregion

        #region IObjectWithBasicColor Members

        [JsonAttribute("slotColor")]
        BasicColor _slotColor;

        public BasicColor Color
        {
            get
            {
                return _slotColor;
            }
            set
            {
                // Assumes any owner is a RackBase; the cast throws InvalidCastException for any
                // other container. Key-range listeners are notified last, after the display update
                // and the subclass hook.
                _slotColor = value;
                OnUpdateDisplay();
                OnSlotColorModified();

                if (Owner!=null)
                    ((RackBase)Owner).FireKeyRangesChanged();

            }
        }

        protected virtual void OnSlotColorModified()
        {
        }
        #endregion

        #region IJsonSerializable Members


        public override string ToString()
        {
            // Produces text such as "#3 Plugin [Reverb]", which is used in the attach and detach
            // log lines.
            return string.Format("#{0} {1} [{2}]", RTID, Kind.ToString(), Name);
        }

        public bool SoloMuted { get; set; }

        void IJsonWriting.OnJsonWriting(IJsonWriter w)
        {
            // Writes the kind's enum name, which the factory in RegisterJson reads back.
            w.WriteKey("kind");
            w.WriteStringLiteral(Kind.ToString());
        }

        internal static void RegisterJson()
        {
            // Must be registered before RoutableObject values are deserialized. The factory
            // answers only for the "kind" key and returns null for any other key.
            Json.RegisterTypeFactory(typeof(RoutableObject), (r,key) =>
            {
                if (key != "kind")
                    return null;

                return r.ReadLiteral(literal =>
                {
                    RoutableObjectKind kind;
                    // A kind name that does not parse as RoutableObjectKind stops loading with
                    // InvalidDataException.
                    if (!Enum.TryParse<RoutableObjectKind>((string)literal, out kind))
                        throw new InvalidDataException(string.Format("Unknown routable object item kind: '{0}'", literal));

                    var t = TypeFromEnum(kind);
                    // Creates the subclass through its public parameterless constructor; the
                    // remaining fields are then filled from the JSON.
                    return Activator.CreateInstance(t);
                });
            });

        }

        public static Type TypeFromEnum(RoutableObjectKind kind)
        {
            // Five kinds are mapped; any other value throws NotImplementedException.
            switch (kind)
            {
                case RoutableObjectKind.InputPortProvider:
                    return typeof(ExternalInputPorts);
                case RoutableObjectKind.OutputPortProvider:
                    return typeof(ExternalOutputPorts);
                case RoutableObjectKind.Plugin:
                    return typeof(Plugin);
                case RoutableObjectKind.MediaPlayer:
                    return typeof(MediaPlayer);
                case RoutableObjectKind.RackHost:
                    return typeof(RackHost);
            }
            
            throw new NotImplementedException();
        }

        protected virtual bool CanBindSourcePort(string name)
        {
            return true;
        }

        protected virtual bool CanUseTargetPortAsBindingSource(string name)
        {
            return false;
        }

        /// <summary>
        /// Yields lazily, and GetMidiTargets is enumerated twice. A target that passes
        /// CanUseTargetPortAsBindingSource therefore appears both as a target binding and as a
        /// source binding with the flag set to false. By default every source and no target is
        /// offered as a source.
        /// </summary>
        public virtual IEnumerable<IBindingClass> GetBindableObjects(bool viewFiltered)
        {
            // MIDI (Source)
            foreach (var name in GetMidiSources(viewFiltered).Where(x => CanBindSourcePort(x)))
            {
                yield return new Bindable.ObjectMidiSourceBinding(this, name, true);
            }

            // MIDI (Target)
            foreach (var name in GetMidiTargets(viewFiltered))
            {
                yield return new Bindable.ObjectMidiTargetBinding(this, name);
            }

            // MIDI (Target as Source)
            foreach (var name in GetMidiTargets(viewFiltered).Where(x => CanUseTargetPortAsBindingSource(x)))
            {
                yield return new Bindable.ObjectMidiSourceBinding(this, name, false);
            }




        }
        #endregion

        SoloState _soloState;

        public SoloState SoloState
        {
            get
            {
                return _soloState;
            }
            set
            {
                // Setting an unchanged value is a no-op and does not refresh the display.
                if (_soloState == value)
                    return;
                _soloState = value;
                OnUpdateDisplay();
            }
        }

        /// <summary>
        /// Gets whether to mute the input to this object based on the control rack behaviour
        /// </summary>
        public virtual bool MuteInputRoutes => false;

        public Song FindSong()
        {
            var song = Owner as Song;
            if (song != null)
                return song;
            var rack = Owner as Rack;
            if (rack != null)
            {
                // Walks up through each rack's primary host until a Song owner is found; it
                // returns null if the chain ends without one.
                return rack.PrimaryHost?.FindSong();
            }
            return null;
        }

        /// <summary>
        /// Gets the value to use for 'SortOrder' in the JSON song file
        /// </summary>
        /// <remarks>
        /// This is useful for re-ordering items without manually having to manage effect
        /// naming schemes to force specific sort order
        /// </remarks>
        public int SortOrder
        {
            get
            {
                // Packs the rack's SortOrder into the high bits and this object's index into the
                // low 16 bits. For example, rack order 2 and index 5 give (2 << 16) | 5 = 131077.
                // Indexes up to 65535 keep the two parts separate.
                if (Owner == null)
                    return -1;
                else
                    return (((RackBase)Owner).SortOrder << 16) | Owner.Objects.IndexOf(this);
            }
        }
    }

}
