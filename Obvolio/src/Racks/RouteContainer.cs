using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Topten.JsonKit;
using Obvolio;
using Obvolio.Plugins;
using Obvolio.Utils;
using Obvolio.Core;

namespace Obvolio.Racks
{
	/// <summary>
	/// Base for racks and songs: owns the objects, keeps a kind-and-name lookup in step with the
	/// collection, resolves routes, applies solo, and tracks the modified flag by the chosen
	/// behaviour.
	/// </summary>
	public abstract class RouteContainer : IJsonLoading, IJsonLoaded
	{
		public abstract string LogName { get; }

		// The next unique ID for new containers
		[Json]
		public int nextUniqueID = 1;

		// Create a new empty container
		public RouteContainer()
		{
			// Hookup property changed notification for objects collection
			_objects.onItemAdding = (pos, item) => { OnObjectAdding(pos, item); };
			_objects.onItemAdded = (pos, item) => { OnObjectAdded(pos, item); };
			_objects.onItemRemoving = (pos, item) => { OnObjectRemoving(pos, item); };
			_objects.onItemRemoved = (pos, item) => { OnObjectRemoved(pos, item); };
			_objects.onItemMoved = (from, to) => { OnObjectMoved(from, to); };

			// Remember ID
			_instanceID = Guid.NewGuid().ToString();
		}

		// Is this a rack
		public bool IsRack => this is Rack;

		// Is this a song
		public bool IsSong => this is Song;

		// Get the collection of rack hosts directly owned by this container (excl child racks hosts)
		internal List<RackHost> RackHosts = new List<RackHost>();

		// Instance ID
		private string _instanceID;
		public string InstanceID => _instanceID;

		// The environment is only available while the container is open
		// and will be null at other times
		private Environment _environment;
		public Environment Environment
		{
			get
			{
				return _environment;
			}
			internal set
			{
				_environment = value;
			}
		}

		// Open/Close
		public void Open(Environment env, IRackLoadProgress progress = null)
		{
			// Remember environment
			_environment = env;

			// Open all objects
			int count = 0;
			try
			{
				for (int i=0; i<_objects.Count; i++)
				{
					progress?.ObjectOpening(_objects[i]);
					// Reset before opening so an object flagged for a deferred close by an earlier
					// removal is not closed again later.
					_objects[i].NeedsClose = false;
					_objects[i].Open();
					count = i + 1;
					progress?.ObjectOpened(_objects[i]);
				}
			}
			catch
			{
				// Only the first count objects were opened; the one that threw is not closed, and
				// the environment is cleared again so the container reads as closed.
				for (int i=0; i<count; i++)
				{
					_objects[i].Close();
				}
				_environment = null;
				throw;
			}

			OnDidOpen();

		}

		// Close this ROute container
		public void Close()
		{
			OnWillClose();

			// Close all objects
			foreach (var obj in _objects)
				obj.Close();

			_environment = null;
		}

		public virtual bool CanAccessEnvironmentPorts => true;
		public virtual bool ShowEnvironmentPorts => true;
		public virtual bool CanHostLinkedRacks => true;

		// Object collection change handlers
		internal virtual void OnObjectAdding(int pos, RoutableObject obj)
		{
			// Check and fix up unique ID
			Unique.Check(ref obj.UniqueID, ref nextUniqueID, from x in _objects select x.UniqueID);

			// Check for duplicate name
			ThrowIfExists(obj.Kind, obj.Name);

			// Update
			StartUpdate("inserting object");
		}

		internal virtual void OnObjectPortsChanged(RoutableObject obj)
		{

		}

		internal virtual void OnObjectUpdateDisplay(int pos, RoutableObject obj)
		{
		}

		internal virtual void OnObjectAdded(int pos, RoutableObject obj)
		{
			// Add to lookup tables
			if (obj is RackHost)
				RackHosts.Add((RackHost)obj);

			// Keyed on kind and name, so a duplicate here throws; OnObjectAdding checks the name
			// first for that reason.
			_objectMap.Add(new Tuple<RoutableObjectKind, string>(obj.Kind, obj.Name), obj);

			// Connect the owner
			obj.Owner = this;

			// Open object
			if (Environment != null)
			{
				obj.NeedsClose = false;
				obj.Open();
			}

			// Update
			EndUpdate();

			// Need to reapply binding order when adding a rack to a song
			ApplyRackBindingOrder();
		}

		// Object collection change handlers
		internal virtual void OnObjectRemoving(int pos, RoutableObject obj)
		{
			StartUpdate("removing object");

			// Tell the object it's going away
			obj.WillClose();
		}

		internal virtual void OnObjectRemoved(int pos, RoutableObject obj)
		{
			// Remove from lookup tables
			if (obj is RackHost)
				RackHosts.Remove((RackHost)obj);
			_objectMap.Remove(new Tuple<RoutableObjectKind, string>(obj.Kind, obj.Name));

			// Close the object
			if (_routeManager != null)
			{
				// While a route manager is attached the close is only flagged, and the owner link
				// is kept until then; without a manager the object is closed and detached at once.
				obj.NeedsClose = true;
			}
			else
			{
				obj.Close();

				// Remove owner connection
				obj.Owner = null;
			}

			// Update
			EndUpdate();

			// Need to reapply binding order when we remove a rack from a song
			ApplyRackBindingOrder();

		}

		// Need to reapply the rack binding order when adding and removing racks from a song
		// 
		// At the moment, rack host indicies are assigned purely via this order. 
		//
		// If this becomes a problem (say a host index is assigned directly to a host index then there's a problem)
		// this code will need to be changed to allow explicity index specification and this prevent host indicies
		// being changed when racks are moved.
		//
		// I suspect this will only be a problem if the MIDI stream value is bound to a property if a rack host.
		private void ApplyRackBindingOrder()
		{
			// Only applies to songs
			if (this is Song)
			{
				for (int i=0; i<_objects.Count; i++)
				{
					var rh = _objects[i] as RackHost;
					if (rh != null)
						rh.BindingOrder = i;
				}
			}
		}

		// Rack object move
		internal virtual void OnObjectMoved(int from, int to)
		{
			// Reapply binding orders
			ApplyRackBindingOrder();

			// Additionally, rack host positions may have effected any media player
			// bindings, so need to trigger a re-sync
			ObvolioApp.Instance.MediaPlayerVariablesChanged();
		}

		// Rack object rename
		internal virtual void OnObjectRenamed(RoutableObject obj, string oldName)
		{
			// The old key must be removed before the new one is added, or a rename back to a name
			// in use would leave two keys for one object.
			_objectMap.Remove(new Tuple<RoutableObjectKind, string>(obj.Kind, oldName));
			_objectMap.Add(new Tuple<RoutableObjectKind, string>(obj.Kind, obj.Name), obj);

			// New object might alter rack positions, so trigger global refresh
			ObvolioApp.Instance.OnObjectIndiciesChanged();
		}


		// Route collection change handlers
		internal virtual void OnRouteAdding(RoutableObject obj, int pos, Route route)
		{
			StartUpdate("inserting route");
		}
		internal virtual void OnRouteUpdateDisplay(Route route)
		{
		}

		internal virtual void OnRouteAdded(RoutableObject obj, int pos, Route route)
		{
			EndUpdate();
		}
		internal virtual void OnRouteRemoving(RoutableObject obj, int pos, Route route)
		{
			StartUpdate("removing route");
		}

		internal virtual void OnRouteRemoved(RoutableObject obj, int pos, Route route)
		{
			EndUpdate();
		}
		internal virtual void OnRouteMoved(RoutableObject obj, int from, int to)
		{
		}

		// Saved by Obvolio version
		private string _savedByVersion;
		[Json("savedByVersion")]
		public string SavingVersion
		{
			set
			{
				_savedByVersion = value;
			}
			get
			{
				return Edition.FullVersion;
			}
		}
		public string SavedByVersion => _savedByVersion;

		// Any rack host in this rack with an embedded rack
		public IEnumerable<RackHost> EmbeddedRackHosts => RackHosts.Where(x => x.IsEmbedded);

		// Any rack host in this rack with a linked rack
		public IEnumerable<RackHost> LinkedRackHosts => CanHostLinkedRacks ? RackHosts.Where(x => x.IsLinked) : Enumerable.Empty<RackHost>();

		// Object/Route collections
		[Json("objects", KeepInstance = true)]
		private ObservableList<RoutableObject> _objects = new ObservableList<RoutableObject>();
		public ObservableList<RoutableObject> Objects => _objects;

		// Collection of all rackhosts-in-racks referenced by this container
		public IEnumerable<RoutableObject> AllEmbeddedObjects
		{
			get
			{
				return _objects.SelectRecursive(x =>
				{
					var rh = x as RackHost;
					if (rh != null && rh.EmbeddedRack != null)
						return rh.EmbeddedRack.Objects;
					return null;
				});
			}
		}


		// Check an object name and kind doesn't already exist
		public void ThrowIfExists(RoutableObjectKind kind, string name)
		{
			if (FindObject(kind, name) != null)
				throw new InvalidOperationException(string.Format("An object named {0} of kind {1} already exists", name, kind.ToString()));
		}

		// Find an object by kind/and name
		public RoutableObject FindObject(RoutableObjectKind kind, string name)
		{
			RoutableObject obj;
			if (_objectMap.TryGetValue(new Tuple<RoutableObjectKind, string>(kind, name), out obj))
				return obj;

			return null;
		}

		public RoutableObject FindObjectByQualifiedName(RoutableObjectKind kind, string name)
		{
			// A qualified name is the rack host names joined by newlines, then the object name;
			// for "A\nB\nX" it walks host A, then host B in A's rack, then finds X there. Any
			// missing host gives null.
			string[] parts = name.Split(new char[] { '\n' });
			RouteContainer c = this;
			for (int i=0; i<parts.Length-1; i++)
			{
				var host = c.FindObject(RoutableObjectKind.RackHost, parts[i]) as RackHost;
				if (host == null)
					return null;
				c = host.Rack;
			}

			return c.FindObject(kind, parts[parts.Length - 1]);
		}

		// Object and route by name lookup
		private Dictionary<Tuple<RoutableObjectKind, string>, RoutableObject> _objectMap = new Dictionary<Tuple<RoutableObjectKind, string>, RoutableObject>();

		// When a routes container is changed, it's 'dirty' flag must be set.  When and if
		// the dirty state changes, it will raise a ModifiedChanged event.

		// Mark as dirty
		private bool _modified;
		public bool Modified => _modified;

		// Callback for when the dirty state changes
		public event Action ModifiedChanged;

		// Collection of all routes
		public IEnumerable<Route> AllRoutes
		{
			get
			{
				foreach (var rackObject in Objects)
				{
					foreach (var route in rackObject.Routes)
						yield return route;
				}
			}
		}

		/// <summary>
		/// Orders routes so that, for each target, the routes feeding its sources come before the
		/// routes into it. Routes with no resolved target go at the end.
		/// </summary>
		public List<Route> AllRoutesInOrder()
		{
			// Build route map
			Dictionary<RoutableObject, List<Route>> routeMap = new Dictionary<RoutableObject, List<Route>>();
			List<Route> extraRoutes = new List<Route>();
			foreach (var r in AllRoutes)
			{
				if (r.ResolvedTarget!=null)
				{
					List<Route> rl;
					if (!routeMap.TryGetValue(r.ResolvedTarget, out rl))
					{
						rl = new List<Route>();
						routeMap.Add(r.ResolvedTarget, rl);
					}

					rl.Add(r);
				}
				else
				{
					extraRoutes.Add(r);
				}
			}

			// Build ordered list of routes
			List<Route> orderedRoutes = new List<Route>();
			HashSet<RoutableObject> visited = new HashSet<RoutableObject>();


			Action<RoutableObject> findRoutesTo=null;
			findRoutesTo = (o) => 
			{
				// The visited set stops recursion on each object after its first visit, so a loop
				// in the route graph cannot recurse without end.
				if (visited.Contains(o))
					return;
				visited.Add(o);
				List<Route> l;
				if (routeMap.TryGetValue(o, out l))
				{
					foreach (var r in l)
						findRoutesTo(r.Owner);		// Recursively build the stack working from the destination back up the source

					// Add them to the source list
					orderedRoutes.AddRange(l);
				}
			};

			// Starts from objects that send no resolved routes, the final sinks, and works back
			// toward sources. Objects only reachable inside a cycle never get visited.
			foreach (var i in Objects.Where(x=>!x.Routes.Any(y=>y.ResolvedTarget!=null)))
			{
				findRoutesTo(i);
			}
			orderedRoutes.AddRange(extraRoutes);

			return orderedRoutes;
		}

		// Stub for DidOpen notifict
		protected virtual void OnDidOpen()
		{
		}

		// Stub for WillClose notificiation
		protected virtual void OnWillClose()
		{
		}

		// Stubs for started/stopped events
		internal virtual void OnWillStart()
		{
		}
		internal virtual void OnDidStart()
		{
		}
		internal virtual void OnWillStop()
		{
		}
		internal virtual void OnDidStop()
		{
		}
		internal virtual void OnDidStopFinal()
		{
		}

		internal virtual void FireStartEvents()
		{
		}
		internal virtual void FireStopEvents()
		{
		}

		internal void SetStarted(bool started)
		{
			_started = started;
		}

		// Routing Manager
		internal void SetRouteManager(RouteManager routeManager)
		{
			_routeManager = routeManager;
		}

		// Route manager access
		public RouteManager RouteManager => _routeManager;

		// Suspend route processing during an invokation of the callback
		protected void ReconnectAllRoutes(Action callbackMakeChanges)
		{
			// With no route manager there is nothing to pause, so the changes run directly.
			if (_routeManager == null)
			{
				callbackMakeChanges();
				return;
			}

			var rm = _routeManager;
			// Processing is stopped around the changes so routes are not used while half-changed;
			// Start is called even if the callback throws.
			rm.Stop();
			try
			{
				callbackMakeChanges();
			}
			finally
			{
				rm.Start();
			}
		}

		// Started state
		private bool _started;
		public bool IsStarted => _started;

		// Update Helper
		public void StartUpdate(string reason)
		{
			if (_routeManager != null)
				_routeManager.StartUpdate(reason);
		}

		public void EndUpdate()
		{
			if (_routeManager != null)
			{
				_routeManager.EndUpdate();
			}
			else
			{
				// Without a route manager, solo states would otherwise never be recomputed after
				// an update.
				ApplySoloMode();
			}
		}

		// Route manager
		private RouteManager _routeManager;

		// Work out all routes to their correct/final targets.
		// Ie: if there is a route from A->B and a route from B->C, then
		//	a) Make the target of the B->C route A->C instead
		//	b) Disable the B->C route altogether
		// The end result is, for each route in the collection, ResolvedSource and ResolvedTargetMember
		// are set to the final object and output member that the route should connect to.
		internal void ResolveRoutes()
		{
			// Init some stuff and fill the target and source port names
			foreach (var r in AllRoutes)
			{
				// Clear mappings
				r.RouteFlags = RouteFlags.None;
				// Every route starts from a clean state; flags and targets from the last pass are
				// never kept.
				r.ResolvedTarget = null;
				r.ResolvedTargetPort = null;

				// Disabled?
				if (!r.Enabled || r.Owner.SoloState == SoloState.Muted)
					r.RouteFlags |= RouteFlags.RouteDisabled;

				// Find the target object (in this rack)
				var targetObject = FindObject(r.TargetKind, r.TargetName);
				if (targetObject == null)
				{
					r.RouteFlags |= RouteFlags.TargetObjectMissing;
				}
				// Is the target object muted
				else if (targetObject.MuteInputRoutes)
				{
					r.RouteFlags |= RouteFlags.RouteDisabled;
				}

				// Resolve the ports
				// Resolve target and source ports to the names actually used (since we support
				// default/any-channel-matched/remap ouput things though that the user doesn't
				// need specify)
				string targetPort = null;
				string sourcePort = null;
				if (r is MidiRoute)
				{
					if (targetObject != null)
						targetPort = targetObject.ResolveMidiTarget(r.TargetPort);
					sourcePort = r.Owner.ResolveMidiSource(r.SourcePort);
				}
				else
				{
					if (targetObject != null)
						targetPort = targetObject.ResolveAudioTarget(r.TargetPort);
					sourcePort = r.Owner.ResolveAudioSource(r.SourcePort);
				}

				// Missing source or target ports?
				if (sourcePort == null)
					r.RouteFlags |= RouteFlags.SourcePortMissing;
				if (targetPort == null)
					r.RouteFlags |= RouteFlags.TargetPortMissing;

				// Update resolved parts in JSON export list
				bool notifyChanged = false;
				// Resolved port names are written back to the stored fields, so a default or
				// matched port is saved under its actual name; OnChanged fires only if one
				// differed.
				if (sourcePort != null && r.SourcePort != sourcePort)
				{
					r._sourcePort = sourcePort;
					notifyChanged = true;
				}

				if (targetPort != null && r.TargetPort != targetPort)
				{
					r._targetPort = targetPort;
					notifyChanged = true;
				}

				if (notifyChanged)
					r.OnChanged();

				// Should we connect this route?
				if (!r.Owner.ShouldConnectRoutes)
					r.RouteFlags |= RouteFlags.SourceDisabled;

				if (targetObject!=null && !targetObject.ShouldConnectRoutes)
					r.RouteFlags |= RouteFlags.TargetDisabled;

				// A route is given a target only if no DontConnect flag is set, so
				// FindCircularRoutes can follow ResolvedTarget without a null check.
				if ((r.RouteFlags & RouteFlags.DontConnect) == 0)
				{
					// Set target
					r.ResolvedTarget = targetObject;
					r.ResolvedTargetPort = r.TargetPort;
				}
			}

			// Loop while any errors found - normally happens second time through
			// as there are 2 errors for each circular route
			bool anyCircularRoutes = true;
			// Each pass stops at the first loop found and flags it, then starts over with fresh
			// trace flags, until a pass finds none. A flagged route is skipped on later passes,
			// which breaks that loop.
			while (anyCircularRoutes)
			{
				// Touched is not cleared here, so routes already found loop-free are not walked
				// again.
				ResetCircularRouteFlags();

				anyCircularRoutes = false;
				foreach (var r in Objects.SelectMany(x => x.Routes))
				{
					if (FindCircularRoutes(r))
					{
						anyCircularRoutes = true;
						break;
					}
				}
			}

			// Finally, reset any bypassed routes
			foreach (var r in AllRoutes)
			{
				// What to connect routes
				r.UpdateState();

				// Targets are dropped when not started as well, so a stopped container leaves no
				// routes connected.
				if (!_started || (r.RouteFlags & RouteFlags.DontConnect) != 0)
				{
					r.ResolvedTarget = null;
					r.ResolvedTargetPort = null;
				}
			}
		}

		private bool FindCircularRoutes(Route r)
		{
			// Already visited, no circular routes here
			if ((r.RouteFlags & RouteFlags.Touched) != 0)
				return false;

			// Trace this item
			if ((r.RouteFlags & RouteFlags.InTrace) != 0)
			{
				Console.WriteLine("Found circular route at {0}.{1} to {2}.{3}", r.Owner.Name, r.SourcePort, r.TargetName, r.TargetPort);
				r.RouteFlags |= RouteFlags.CircularRoute | RouteFlags.TargetMissingOrCircular;
				return true;
			}

			if ((r.RouteFlags & RouteFlags.DontConnect) == 0)
			{
				// Mark this item in trace
				r.RouteFlags |= RouteFlags.InTrace;

				// Check targets
				foreach (var t in r.ResolvedTarget.Routes)
				{
					if (FindCircularRoutes(t))
					{
						return true;
					}
				}

				// Mark not in trace
				r.RouteFlags &= ~RouteFlags.InTrace;
			}

			// Mark touched to avoid visiting lots of times
			r.RouteFlags |= RouteFlags.Touched;

			// Not found
			return false;
		}


		private void ResetCircularRouteFlags()
		{
			foreach (var r in AllRoutes)
			{
				// Reset flags
				r.RouteFlags = r.RouteFlags & ~(RouteFlags.CircularRoute | RouteFlags.InTrace);
			}
		}

		// IJsonLoading Members
		void IJsonLoading.OnJsonLoading(IJsonReader r)
		{
			// Suspend route updates while loading
			StartUpdate("loading route container");
			// While loading, the objects are cleared and rebuilt, and the update started here is
			// ended in OnLoaded.
			_loading = true;

			// Clear out racks collection
			_objects.Clear();

			// Notify
			OnLoading();
		}

		// IJsonLoaded implemtation
		void IJsonLoaded.OnJsonLoaded(IJsonReader r)
		{
			// Clear modified flag
			using (SuspendModified())
			{
				// Modified changes are suspended so loading and OnLoaded cannot leave the
				// container marked dirty.
				_loading = false;
				OnLoaded();
			}
		}

		protected virtual void OnLoading()
		{
		}

		protected virtual void OnLoaded()
		{
			// Resume route updates
			EndUpdate();

			// Clear modified flag
			ClearModified();
		}

		private bool _loading;
		public bool IsLoading => _loading;

		// Clear the modified flag
		public void ClearModified()
		{
			if (_modified)
			{
				Log.WriteLine("File {0} modify flag cleared", LogName);

				// Clear marker
				_modified = false;

				// Fire notification
				if (ModifiedChanged != null)
					ModifiedChanged();
			}
		}

		// Toggle dirty state.  Parameter "notifyParentSong" should be set true for random changes to
		// this routes collect (ie: preset modified, container first modification)
		// but false for GUI things like panel positions.
		public virtual void SetModified(bool notifyParentSong, ModifySource source)
		{
			// Check if modification have been suspended
			if (_suspendModified>0)
				return;

			// Never wanted no modifications recorded?
			if (ModifiedBehaviour == ModifiedBehaviour.Never)
				return;

			// If already modified, don't worry about propagating this change
			// to the playlist since we can't become any more modified.
			if (!_modified)
			{
				// Check modify behaviour and filter out unwanted notifications
				switch (ModifiedBehaviour)
				{
					case ModifiedBehaviour.Never:
						return;

					case ModifiedBehaviour.SignificantChanges:
						// Under SignificantChanges, only sources ordered at or above ExplicitGui
						// count, and never changes made while a binding event is being dispatched.
						if (source < ModifySource.ExplicitGui || Binding.IsDispatchingBindingEvent)
							return;
						break;

					case ModifiedBehaviour.AnyChangeExceptViaBindings:
						if (Binding.IsDispatchingBindingEvent)
							return;
						break;

					case ModifiedBehaviour.AnyChange:
					case ModifiedBehaviour.Always:
						break;
				}

				Log.WriteLine("File {0} modified by {1}", LogName, source);

				// Mark as modified
				_modified = true;

				// Fire notification
				if (ModifiedChanged != null)
					ModifiedChanged();
			}
		}

		// Modified state
		private int _suspendModified;
		public bool IsModifySuspended => _suspendModified>0;

		// Helper to suspend modify state
		public IDisposable SuspendModified()
		{
			return new ResumeModified(this);
		}

		/// <summary>
		/// Disposing twice only decrements once, since the owner is cleared on the first Dispose.
		/// </summary>
		private class ResumeModified : IDisposable
		{
			public ResumeModified(RouteContainer owner)
			{
				_owner = owner;
				_owner._suspendModified++;
			}

			public void Dispose()
			{
				if (_owner != null)
				{
					_owner._suspendModified--;
					_owner = null;
				}
			}

			private RouteContainer _owner;
		}

		public virtual MidiActivityLevel ReadMidiInActivityLevel()
		{
			return ObvolioApp.Instance.Environment.Engine.ReadMidiInActivity();
		}

		public virtual MidiActivityLevel ReadMidiOutActivityLevel()
		{
			return ObvolioApp.Instance.Environment.Engine.ReadMidiOutActivity();
		}

		// Modified behaviour for this container
		[Json("modifiedBehaviour")]
		private ModifiedBehaviour _modifiedBehaviour = ModifiedBehaviour.SignificantChanges;
		public ModifiedBehaviour ModifiedBehaviour
		{
			get 
			{ 
				return _modifiedBehaviour;
			}
			set 
			{ 
				if (_modifiedBehaviour == value)
					return;

				// Switched to AnyChange for a moment so the change of behaviour itself always
				// marks the container modified, whatever the old or new setting.
				_modifiedBehaviour = ModifiedBehaviour.AnyChange;
				SetModified(true, ModifySource.ModifiedBehaviour);
				_modifiedBehaviour = value;
			}
		}

		// Soft mixer
		private const float softMixDuration = 0.2f;

		// Apply solo mode
		internal void ApplySoloMode()
		{
			// Are there any objects with a solo?
			bool anySolo = Objects.OfType<IObjectWithSoloControl>().Any(x => x.Solo && x.SoloControl);

			// Work out states
			foreach (var o in Objects)
			{
				var soloable = o as IObjectWithSoloControl;
				if (soloable != null)
				{
					if (soloable.SoloControl)
					{
						// With any solo active, every solo-controlled object that is not soloed is
						// muted; ResolveRoutes then disables its routes.
						if (anySolo)
							o.SoloState = soloable.Solo ? SoloState.Soloed : SoloState.Muted;
						else
							o.SoloState = SoloState.Normal;
					}
					else
						o.SoloState = SoloState.Override;
				}
				else
					o.SoloState = SoloState.Override;
			}
		}

		public void SetSoloExclusive(IObjectWithSoloControl target, bool solo)
		{
			StartUpdate("exclusive solo");
			// Clears every other solo, inside one update so solo is applied only once at the end.
			Objects.OfType<IObjectWithSoloControl>().ForEach(x => { x.Solo = (x == target) ? solo : false; });
			EndUpdate();
		}

		// Find all routes targeting this object
		public IEnumerable<Route> FindSourceRoutesForObject(RoutableObject obj)
		{
			foreach (var i in Objects)
			{
				// Routes an object sends to itself are left out.
				if (i != obj)
				{
					foreach (var r in i.Routes)
					{
						if (r.TargetKind == obj.Kind && r.TargetName == obj.Name)
						{
							yield return r;
						}
					}
				}
			}
		}

	}
}
