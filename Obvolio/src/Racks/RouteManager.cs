/*
 * Coordinates re-routing of all registered route containers: every change is bracketed by
 * StartUpdate and EndUpdate, and only the outermost pair does any work. StartUpdate snapshots the
 * containers, connectable objects and routes, and moves each route's resolved target into its Old*
 * fields. EndUpdate flushes injected MIDI, then repeats TryEndUpdate until a pass completes
 * without a nested StartUpdate during its notification phase. Each pass diffs the old and new
 * state, fires rack and object notifications, disconnects and reconnects changed routes with
 * engine waits between stages, and handles transient feedback loops separately. Callback failures
 * are collected and thrown together as one RouteException once the commit is finished.
 */
using Obvolio.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Racks
{
    public class RouteManager
    {
        ObvolioApp _application;
        CoreEngine _engine;

        /// <summary>
        /// Registers "RunningRackCount" with a callback that formats the container count at the
        /// time it is called, not at registration.
        /// </summary>
        public RouteManager(ObvolioApp application)
        {
            _application = application;
            // The engine is cached for the audio-thread call counter and the WaitOneCycle and
            // WaitMixAnimation pauses used during a commit.
            _engine = application.Environment.Engine;

            // Register as a global variable
            _application.Environment.VariableScope.Register("RunningRackCount", () => _routeContainers.Count.ToString());
        }

        /// <summary>
        /// True between the outermost StartUpdate and the end of its EndUpdate, because
        /// _updateDepth stays at 1 through the whole commit and is zeroed only afterwards.
        /// </summary>
        public bool IsReRouting
        {
            get { return _updateDepth > 0; }
        }

        /// <summary>
        /// Toggling _started inside an update makes the commit diff against an empty snapshot, so
        /// every container counts as started and every connectable object as newly connected.
        /// </summary>
        public void Start()
        {
            if (!_started)
            {
                StartUpdate("route manager starting");
                _started = true;
                EndUpdate();
            }
        }

        /// <summary>
        /// The snapshot is taken while still started; clearing _started then makes every old
        /// container stopped and every old object disconnected at commit.
        /// </summary>
        public void Stop()
        {
            if (_started)
            {
                StartUpdate("route manager stopping");
                _started = false;
                EndUpdate();
            }
        }

        /// <summary>
        /// The container is only started and connected at commit if the manager is started; the
        /// variable notice is sent after EndUpdate, so readers see the new count.
        /// </summary>
        public void Register(RouteContainer rack)
        {
            StartUpdate("registering rack");
            _routeContainers.Add(rack);
            EndUpdate();

            _application.Environment.VariableScope.VariableChanged("RunningRackCount");
        }

        public void Revoke(RouteContainer rack)
        {
            StartUpdate("revoking rack");
            _routeContainers.Remove(rack);
            EndUpdate();

            _application.Environment.VariableScope.VariableChanged("LoadedRackCount");
        }

		public void FireAllSoundsOff()
		{
			foreach (var rc in _routeContainers)
			{
				(rc as RackBase).AllSoundsOff();
			}
		}


        /// <summary>
        /// Objects are flattened in container order, then in each container's Objects order.
        /// </summary>
        IEnumerable<RoutableObject> FindAllObjects()
        {
            return _routeContainers.SelectMany(x => x.Objects);
        }

        /// <summary>
        /// Route order matters: new routes are connected in the reverse of this order.
        /// </summary>
        IEnumerable<Route> FindAllRoutes()
        {
            return _routeContainers.SelectMany(x => x.AllRoutesInOrder());
        }

        public void StartUpdate(string reason)
        {
            // Logging, indentation and BusyState.Enter happen only for the outermost call;
            // EndUpdate undoes them once at the end of the commit.
            if (_updateDepth == 0)
            {
                Log.WriteLine("Starting route operation: {0}", reason);
                Log.Indent();
                BusyState.Enter();
            }
            else
            {
                Log.WriteLine("Nested route operation: {0}", reason);
            }

            // A StartUpdate issued from a callback during a commit marks the current pass for
            // retry, so the nested change is picked up by a fresh diff.
            if (_inReRouteEndUpdate)
            {
                _didReEnterUpdate = true;
            }

            _updateDepth++;
            // Nested calls only raise the depth, so the snapshot from the outermost call stays the
            // baseline across all nested updates and retried passes.
            if (_updateDepth != 1)
                return;

            // Released near the end of a successful TryEndUpdate pass.
            _application.BlockFailState(true);

            _wasStarted = _started;
            if (_started)
            {
                // Copies are taken so later changes to the live collections cannot alter the
                // baseline.
                _oldRackContainers = _routeContainers.ToList();
                // Only objects with ShouldConnectRoutes count as previously connected.
                _oldObjects = FindAllObjects().Where(x => x.ShouldConnectRoutes).ToList();
                _oldRoutes = FindAllRoutes().ToList();
            }
            else
            {
                // With the manager stopped the baseline is empty, so everything present at commit
                // counts as new.
                _oldRackContainers = new List<RouteContainer>();
                _oldObjects = new List<RoutableObject>();
                _oldRoutes = new List<Route>();
            }

            // Save old route target and connected ports, then clear current
            foreach (var r in _oldRoutes)
            {
                // The saved values are what the commit disconnects; SourcePort is only saved,
                // while flags and targets are cleared so the values set by ResolveRoutes can be
                // compared against them.
                r.OldRouteFlags = r.RouteFlags;
                r.OldResolvedTarget = r.ResolvedTarget;
                r.OldResolvedTargetPort = r.ResolvedTargetPort;
                r.OldSourcePort = r.SourcePort;

                r.RouteFlags = 0;
                r.ResolvedTarget = null;
                r.ResolvedTargetPort = null;
            }
        }


        public void EndUpdate()
        {
            // Nested EndUpdate just unwinds; the depth stays at 1 for the outermost call until the
            // commit ends.
            if (_updateDepth > 1)
            {
                _updateDepth--;
                return;
            }

            // Audio-thread calls and elapsed milliseconds over the commit are measured for the log
            // line below.
            long startCount = _engine.AudioThreadCallCount;
            uint startTime = CoreEngine.SystemTimeMS();

            _inReRouteEndUpdate = true;
            _canReEnterUpdate = true;
            // Errors are collected afresh for each commit.
            _exceptions = null;

            // Flush all injected midi data beofre detaching and reconnecting routes
            ObvolioApp.Instance.Environment.MidiInjector.WaitUntilClear();
            ObvolioApp.Instance.Environment.MidiInjector.CancelAll();

            // TryEndUpdate returns false only when a callback re-entered StartUpdate; the nested
            // EndUpdate has already brought the depth back to 1, so the loop just recomputes.
            for (; ; )
            {
                if (TryEndUpdate())
                    break;
            }

            BusyState.Leave();

            // The handled sets only suppress repeated notifications across retried passes of one
            // commit.
            _handledConnectedObjects.Clear();
            _handledDisconnectedObjects.Clear();
            _handledObjects.Clear();
            _handledStartedRacks.Clear();
            _handledStoppedRacks.Clear();
            _oldRackContainers = null;

            long endCount = _engine.AudioThreadCallCount;
            long dc = endCount - startCount;
            uint endTime = CoreEngine.SystemTimeMS();

            Log.Unindent();
            Log.WriteLine("Finished committing re-route: +{0}={1}, {2}ms", dc, endCount, endTime - startTime);

            // Update object indicies
            ObvolioApp.Instance.OnObjectIndiciesChanged();
            // Zeroed only after the commit, so any StartUpdate made during it was treated as
            // nested.
            _updateDepth = 0;
            _inReRouteEndUpdate = false;

            // Raised after all state is reset, so the manager can take new updates after the
            // caller catches it.
            if (_exceptions != null)
            {
                var exception = new RouteException(_exceptions);
                Log.WriteError("Raising route error: {0}", exception.ToString());
                throw exception;
            }
        }


        /// <summary>
        /// Runs callback on each item, recording any exception with its item and continuing, so one
        /// failing object cannot stop the others.
        /// </summary>
        void ForEachSafe<T>(IEnumerable<T> items, Action<T> callback)
        {
            foreach (var i in items)
            {
                try
                {
                    callback.Invoke(i);
                }
                catch (Exception x)
                {
                    if (_exceptions == null)
                    {
                        _exceptions = new List<RouteExceptionInfo>();
                    }

                    _exceptions.Add(new RouteExceptionInfo() { Target = i, Exception = x });
                }
            }
        }


        /// <summary>
        /// Non-song containers rank 0 and songs 1: started racks ascend, so non-songs start first,
        /// and stopped racks descend, so songs stop first.
        /// </summary>
        public static int FireOrderOfRouteContainer(RouteContainer r)
        {
            if (!r.IsSong)
                return 0;

            return 1;
        }

        // Returns true if the update is complete
        bool TryEndUpdate()
        {
            _didReEnterUpdate = false;
            _canReEnterUpdate = true;
            ForEachSafe(_routeContainers, x => x.ApplySoloMode());

            // Compared against the outermost snapshot; when the manager is stopped, no rack counts
            // as started.
            var startedRacks = _routeContainers
                .Where(x => _started && !_oldRackContainers.Contains(x))
                .OrderBy(x => FireOrderOfRouteContainer(x))
                .ToList();

            // When the manager is stopped every container in the snapshot is stopped.
            var stoppedRacks = _oldRackContainers
                .Where(x => !_started || !_routeContainers.Contains(x))
                .OrderByDescending(x => FireOrderOfRouteContainer(x))
                .ToList();


            // Flush all injected midi data before firing stop/start events
            ObvolioApp.Instance.Environment.MidiInjector.WaitUntilClear();

            // Fire stopped events
            ForEachSafe(stoppedRacks.Where(x => !_handledStoppedRacks.Contains(x)), x => x.FireStopEvents());
           
            // Fire engine stop
            if (_engineStopping)
            {
                // Each trigger flag is cleared once broadcast, so retried passes do not resend it.
                ObvolioApp.Instance.BroadcastTrigger(Bindable.Engine.ClassName, (int)Bindable.Engine.ID.EngineStop, false, 0);
                _engineStopping = false;
            }

            // Fire application stop
            if (_applicationStopping)
            {
                ObvolioApp.Instance.BroadcastTrigger(Bindable.Engine.ClassName, (int)Bindable.Engine.ID.ApplicationStop, false, 0);
                _applicationStopping = false;
            }


            // Flush all injected midi data before firing stop/start events
            ObvolioApp.Instance.Environment.MidiInjector.WaitUntilClear();

            // Fire started events
            ForEachSafe(startedRacks.Where(x => !_handledStartedRacks.Contains(x)), x =>
            {
                // OnWillStart runs before the rack gets this manager and its started state.
                x.OnWillStart();
                x.SetRouteManager(this);
                x.SetStarted(true);
            });

            // Fire stopping events
            ForEachSafe(stoppedRacks.Where(x => !_handledStoppedRacks.Contains(x)), x =>
            {
                x.OnWillStop();
                x.SetStarted(false);
            });

            // Routes are resolved in both current and removed containers, so removed routes also
            // get fresh values for the diff.
            ForEachSafe(_routeContainers.Concat(_oldRackContainers).Distinct(), x => x.ResolveRoutes());

            var Objects = FindAllObjects().ToList();
            var allRoutes = FindAllRoutes().ToList();

            // Connected means connectable now but not before; disconnected means previously
            // connected but now gone, no longer connectable, or the manager is stopped.
            var connectedObjects = Objects.Where(x => _started && x.ShouldConnectRoutes && !_oldObjects.Contains(x)).ToList();
            var disconnectedObjects = _oldObjects.Where(x => !_started || !x.ShouldConnectRoutes || !Objects.Contains(x)).ToList();
            var alteredObjects = Objects.Concat(_oldObjects).Distinct().ToList();

            var alteredRoutes = allRoutes.Concat(_oldRoutes).Distinct().ToList();
            // Only routes whose target, target port or source port differ from the saved values
            // are disconnected and reconnected; the rest stay connected.
            var changedRoutes = alteredRoutes.Where(x => IsRouteChanged(x)).ToList();


            // Filtering by the handled sets keeps a retried pass from repeating notifications
            // already sent.
            ForEachSafe(alteredObjects.Where(x => !_handledObjects.Contains(x)), x => x.OnRouteOperationWillStart());
            ForEachSafe(connectedObjects.Where(x => !_handledConnectedObjects.Contains(x)), x => x.OnRoutesWillConnect());
            ForEachSafe(disconnectedObjects.Where(x => !_handledDisconnectedObjects.Contains(x)), x => x.OnRoutesWillDisconnect());

            // After a re-entry, every object and rack seen in this pass is marked as notified and
            // the pass ends before any route is touched, so the next pass starts from the merged
            // state.
            if (_didReEnterUpdate)
            {
                // Remember which state changes we've already broadcast
                ForEachSafe(alteredObjects, x => _handledObjects.Add(x));
                ForEachSafe(connectedObjects, x => _handledConnectedObjects.Add(x));
                ForEachSafe(disconnectedObjects, x => _handledDisconnectedObjects.Add(x));
                ForEachSafe(startedRacks, x => _handledStartedRacks.Add(x));
                ForEachSafe(stoppedRacks, x => _handledStoppedRacks.Add(x));

                return false;
            }

            _canReEnterUpdate = false;

            // One audio cycle is waited only when objects join or leave, after their will-connect
            // and will-disconnect notices.
            if (connectedObjects.Any() || disconnectedObjects.Any())
            {
                _engine.WaitOneCycle();
            }


            ForEachSafe(alteredObjects, x => x.OnRouteOperationDidStart());
            ForEachSafe(alteredRoutes, x =>
            {
                // Trace flags are cleared so the circular-route search starts with every route
                // unvisited.
                x.RouteFlags &= ~(RouteFlags.InTrace | RouteFlags.Touched);
            });

            // Is there are transient circular routes?
            _activeRackHostsByRack.Clear();

            // Build rack to rack host list
            foreach (RackHost r in alteredObjects.OfType<RackHost>())
            {
                var rack = r.Rack;
                if (rack == null)
                    continue;

                List<RackHost> hosts;
                if (!_activeRackHostsByRack.TryGetValue(rack, out hosts))
                {
                    hosts = new List<RackHost>();
                    _activeRackHostsByRack.Add(rack, hosts);
                }

                hosts.Add(r);
            }

            // Depth-first search from every route of every altered object.
            foreach (RoutableObject o in alteredObjects)
            {
                foreach (var r in o.Routes)
                {
                    FindTransientCircularRoutes(r);
                }
            }
            _activeRackHostsByRack.Clear();

            // Find transient circular routes which need to be dropped off before
            // anything else disconnects, and which need to be restored after 
            // everything else has been connected. This ensures that the feedback loop
            // is completely open while re-routes are happening.
            var circularRoutes = alteredRoutes.Where(x => (x.RouteFlags & RouteFlags.CircularTransient) != 0).ToList();
            bool waitForTransients = false;
            // Circular routes are disconnected in two stages with a mix animation between them,
            // before any other route changes.
            ForEachSafe(circularRoutes.Where(x => x.OldResolvedTarget != null), r =>
            {
                r.StartDisconnect(r.OldSourcePort, r.OldResolvedTarget, r.OldResolvedTargetPort);
                waitForTransients = true;
            });
            if (waitForTransients)
            {
                _engine.WaitMixAnimation();

                ForEachSafe(circularRoutes.Where(x => x.OldResolvedTarget != null), r =>
                {
                    r.FinishDisconnect(r.OldSourcePort, r.OldResolvedTarget, r.OldResolvedTargetPort);
                });
            }


            // Drop all old input connections
            ForEachSafe(changedRoutes.Where(x => (x.RouteFlags & RouteFlags.CircularTransient) == 0 && x.OldResolvedTarget != null), r =>
            {
                r.StartDisconnect(r.OldSourcePort, r.OldResolvedTarget, r.OldResolvedTargetPort);
            });

            // One cycle passes between starting the old disconnects and making the new
            // connections.
            _engine.WaitOneCycle();

            // Connect all new routes
            ForEachSafe(changedRoutes.Where(x => (x.RouteFlags & RouteFlags.CircularTransient) == 0 && x.ResolvedTarget != null).Reverse(), r =>
            {
                // New connections are made in the reverse of the route order.
                r.Connect(r.SourcePort, r.ResolvedTarget, r.ResolvedTargetPort);
            });

            ForEachSafe(alteredObjects, x => x.OnRerouteAnimationStarting());
            _engine.WaitMixAnimation();
            ForEachSafe(alteredObjects, x => x.OnRerouteAnimationFinished());


            // Final disconnect of old non-transient feedback loop routes
            ForEachSafe(changedRoutes.Where(x => (x.RouteFlags & RouteFlags.CircularTransient) == 0 && x.OldResolvedTarget != null), r =>
            {
                // Old connections are only finished after the mix animation for the new
                // connections.
                r.FinishDisconnect(r.OldSourcePort, r.OldResolvedTarget, r.OldResolvedTargetPort);
            });


            // Connect all new transient circular routes
            ForEachSafe(circularRoutes.Where(x => x.ResolvedTarget != null), r =>
            {
                r.Connect(r.SourcePort, r.ResolvedTarget, r.ResolvedTargetPort);
            });

            // Waits for the mix animation once more after the circular routes reconnect.
            _engine.WaitMixAnimation();


            ForEachSafe(alteredObjects, x => x.OnRouteOperationWillFinish());
            // After each group of did-connect, did-disconnect and final notices, one cycle is
            // waited when that group is non-empty.
            _engine.WaitOneCycle();
            ForEachSafe(connectedObjects, x => x.OnRoutesDidConnect());

            ForEachSafe(disconnectedObjects, x => x.OnRoutesDidDisconnect());
            if (connectedObjects.Any() || disconnectedObjects.Any())
            {
                _engine.WaitOneCycle();
            }

            ForEachSafe(disconnectedObjects, x => x.OnRoutesDidDisconnectFinal());
            if (disconnectedObjects.Any())
            {
                _engine.WaitOneCycle();
            }

            ForEachSafe(alteredObjects, x => x.OnRouteOperationDidFinish());
            foreach (var r in alteredRoutes)
            {
                // OldSourcePort is left as saved; StartUpdate overwrites it in the next update.
                r.OldResolvedTargetPort = null;
                r.OldResolvedTarget = null;
                r.OldRouteFlags = 0;
            }

            ForEachSafe(stoppedRacks, x => x.OnDidStop());
            ForEachSafe(startedRacks, x => x.OnDidStart());

            if (stoppedRacks.Any())
            {
                // Stopped racks get one further cycle before their final notice and losing the
                // manager reference.
                _engine.WaitOneCycle();
                ForEachSafe(stoppedRacks, x =>
                {
                    x.OnDidStopFinal();
                    x.SetRouteManager(null);
                });
            }


            // Objects that left the routing and are flagged NeedsClose are closed and detached
            // from their owner.
            ForEachSafe(_oldObjects.Where(x => !Objects.Contains(x) && x.NeedsClose), x =>
            {
                x.Close();
                x.Owner = null;
                x.NeedsClose = false;
            });

            // Snapshots are released; the container snapshot is released by EndUpdate.
            _oldObjects = null;
            _oldRoutes = null;

            _engine.WaitOneCycle();

            _application.BlockFailState(false);

            // Fire engine/application started trigger
            if (_applicationStarting)
            {
                // Start triggers fire after the fail-state block is lifted and before rack start
                // events, mirroring the stop order, where rack events precede stop triggers.
                ObvolioApp.Instance.BroadcastTrigger(Bindable.Engine.ClassName, (int)Bindable.Engine.ID.ApplicationStart, false, 0);
                _applicationStarting = false;
            }
            if (_engineStarting)
            {
                ObvolioApp.Instance.BroadcastTrigger(Bindable.Engine.ClassName, (int)Bindable.Engine.ID.EngineStart, false, 0);
                _engineStarting = false;
            }

            // Fire start events
            ForEachSafe(startedRacks, x => x.FireStartEvents());
            return true;
        }


        /// <summary>
        /// Each of these flags is consumed by the next commit pass, which broadcasts the matching
        /// trigger once.
        /// </summary>
        public void SetEngineStarting()
        {
            _engineStarting = true;
        }

        public void SetEngineStopping()
        {
            _engineStopping = true;
        }

        public void SetApplicationStarting()
        {
            _applicationStarting = true;
        }

        public void SetApplicationStopping()
        {
            _applicationStopping = true;
        }

        /// <summary>
        /// The target is compared by reference. For example, a route that resolves to the same
        /// target and ports as before is unchanged and left connected.
        /// </summary>
        bool IsRouteChanged(Route route)
        {
            return !Object.ReferenceEquals(route.ResolvedTarget, route.OldResolvedTarget)
                    || route.ResolvedTargetPort != route.OldResolvedTargetPort
                    || route.SourcePort != route.OldSourcePort;
        }

        /// <summary>
        /// InTrace marks routes on the current search path and Touched marks finished ones.
        /// Reaching a route still InTrace closes a loop: for routes A to B and B to A, starting at
        /// A's route, B's route leads back to A's route, so only A's route is flagged
        /// CircularTransient. Both new and old targets are followed, so loops spanning the two
        /// states are found too.
        /// </summary>
        void FindTransientCircularRoutes(Route r)
        {
            if ((r.RouteFlags & RouteFlags.Touched) != 0)
            {
                // Already touched, don't need to go any further
                return;
            }

            if ((r.RouteFlags & RouteFlags.InTrace) != 0)
            {
                // We don't care about the direction of the feedback loop
                // we're only after which routes disconnect when the loop is broken
                r.RouteFlags |= RouteFlags.Touched | RouteFlags.CircularTransient;
                return;
            }

            r.RouteFlags |= RouteFlags.InTrace;

            if (r.ResolvedTarget != null)
            {
                foreach (var r2 in GetTargetObjectRoutes(r.ResolvedTarget))
                {
                    FindTransientCircularRoutes(r2);
                }
            }

            if (r.OldResolvedTarget != null)
            {
                foreach (var r2 in GetTargetObjectRoutes(r.OldResolvedTarget))
                {
                    FindTransientCircularRoutes(r2);
                }
            }

            r.RouteFlags &= ~RouteFlags.InTrace;
            r.RouteFlags |= RouteFlags.Touched;
        }

        /// <summary>
        /// Lazy iterator over a target's own routes plus those of other rack hosts for the same
        /// rack; it reads _activeRackHostsByRack, so it only has extra results during the circular
        /// search.
        /// </summary>
        IEnumerable<Route> GetTargetObjectRoutes(RoutableObject o)
        {
            foreach (var r in o.Routes)
            {
                yield return r;
            }

            // Also need to consider the "virtual" routes from other active rack hosts pointing
            // at the same rack as this rack host.
            if (!(o is RackHost))
                yield break;

            // Find invisible other racks connected to same parent rack
            var parentHost = (RackHost)o;
            var parent = parentHost.Rack;
            if (parent == null)
                yield break;

            List<RackHost> parentRackHosts;
            if (!_activeRackHostsByRack.TryGetValue(parent, out parentRackHosts))
                yield break;

            foreach (RackHost otherHost in parentRackHosts)
            {
                if (otherHost == o)
                    continue;

                foreach (var r in otherHost.Routes)
                {
                    yield return r;
                }
            }
        }


        public int RunningRackCount
        {
            get { return _routeContainers.Count; }
        }

        /// <summary>
        /// Live registered containers; their order drives object and route flattening order.
        /// </summary>
        List<RouteContainer> _routeContainers = new List<RouteContainer>();
        HashSet<RouteContainer> _handledStartedRacks = new HashSet<RouteContainer>();
        HashSet<RouteContainer> _handledStoppedRacks = new HashSet<RouteContainer>();
        HashSet<RoutableObject> _handledObjects = new HashSet<RoutableObject>();
        HashSet<RoutableObject> _handledConnectedObjects = new HashSet<RoutableObject>();
        HashSet<RoutableObject> _handledDisconnectedObjects = new HashSet<RoutableObject>();

        /// <summary>
        /// Filled and emptied around the circular-route search in each pass.
        /// </summary>
        Dictionary<Rack, List<RackHost>> _activeRackHostsByRack = new Dictionary<Rack, List<RackHost>>();
        /// <summary>
        /// Number of unmatched StartUpdate calls; snapshot and commit happen only at depth 1.
        /// </summary>
        int _updateDepth;
        List<RouteContainer> _oldRackContainers;
        List<RoutableObject> _oldObjects;
        List<Route> _oldRoutes;
        bool _started;
        bool _wasStarted;

        /// <summary>
        /// True while the outermost EndUpdate is committing; StartUpdate reads it to detect
        /// re-entry.
        /// </summary>
        bool _inReRouteEndUpdate;
        bool _didReEnterUpdate;
        bool _canReEnterUpdate;
        List<RouteExceptionInfo> _exceptions;
        bool _applicationStarting;
        bool _applicationStopping;
        bool _engineStarting;
        bool _engineStopping;



    }
}
