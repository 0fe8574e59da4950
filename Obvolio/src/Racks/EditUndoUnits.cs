/*
 * A set of undoable edits on a rack: inserting and deleting objects together with their source
 * routes, moving and renaming objects and routes, and inserting, moving, deleting and retargeting
 * routes. Each unit records the before and after values it needs when it is built, and Do and Undo
 * apply them in opposite directions. Several units fill in state during Do that Undo then reads,
 * such as the routes a rename touched or the bindings rename token. Do must therefore run before
 * Undo, and the two must alternate. Object and route edits assume the lists still hold the indexes
 * captured when the unit was made.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Racks
{
    // Insert/Delete a single object
    class UndoInsertDeleteObject : UndoUnit<RackBase>
    {
        // Constructor
        public UndoInsertDeleteObject(bool insert)
        {
            _insert = insert;
            this.Description = insert ? Translation.T("Insert") : Translation.T("Delete");
        }

        /// <summary>
        /// Yields the objects in the stored order. Once Prepare has run, that is ascending index
        /// order.
        /// </summary>
        public IEnumerable<RoutableObject> GetObjects() => _objects.Select(x => x.Value);

        // Prepare to apply undo/redo
        void Prepare()
        {
            // Sorting happens only once, on the first Do or Undo. Every later Insert and Delete
            // then walks the same order.
            if (_prepared)
                return;

            _prepared = true;

            if (_objects != null)
            {
                // Ascending index order lets Insert rebuild the original layout. For example,
                // objects taken from positions 2 and 5 go back in at 2 first and then at 5. Delete
                // walks the list in reverse, 5 then 2, so removing one object never shifts the
                // index of another still to be removed.
                _objects = _objects.OrderBy(x => x.Key).ToList();
            }

            // A SourcePosition of -1 sorts ahead of every real position. It is only resolved to an
            // append position inside Insert.
            if (_sourceRoutes != null)
            {
                // Order by target index, and previous source index
                _sourceRoutes = _sourceRoutes
                    .OrderBy(x => x.SourcePosition)
                    .ThenBy(x => _sourceRoutes.IndexOf(x))
                    .ToList();
            }
        }

        // Insert Objects
        void Insert(RackBase context)
        {
            // Update bracketing groups the whole change. Because EndUpdate sits in the finally
            // block, it still runs if an insert throws partway through.
            context.StartUpdate("insert object");
            try
            {
                Prepare();

                if (_objects != null)
                {
                    _objects.ForEach(x =>
                    {
                        // Each object goes back at its recorded index and is then selected.
                        context.Objects.Insert(x.Key, x.Value);
                        context.OnSelectObject(x.Key, true);
                    });
                }

                if (_sourceRoutes != null)
                {
                    foreach (var s in _sourceRoutes)
                    {
                        // The owner is looked up by kind and name in the current context. If no
                        // such object exists, that route is skipped without error.
                        var s2 = context.FindObject(s.SourceKind, s.SourceName);
                        if (s2 != null)
                        {
                            // -1 means append. The resolved position is written back into the
                            // SourceRoute, so a later Delete removes the route from that same
                            // index.
                            if (s.SourcePosition == -1)
                            {
                                s.SourcePosition = s2.Routes.Count;
                            }

                            s2.Routes.Insert(s.SourcePosition, s.Route);
                        }
                    }
                }
            }
            finally
            {
                context.EndUpdate();
            }
        }

        // Delete objects
        void Delete(RackBase context)
        {
            context.StartUpdate("delete object");
            try
            {
                Prepare();

                if (_sourceRoutes != null)
                {
                    // Routes are removed before their objects, highest position first, so earlier
                    // removals do not shift the indexes of later ones. Each route's current Owner
                    // is used rather than a name lookup.
                    foreach (var s in Enumerable.Reverse(_sourceRoutes))
                    {
                        var owner = s.Route.Owner;
                        if (s.Route.Owner != null)
                        {
                            owner.Routes.RemoveAt(s.SourcePosition);
                        }
                    }
                }

                if (_objects != null)
                {
                    // Reverse order keeps the remaining recorded indexes valid. Each object is
                    // deselected before it is removed from the list.
                    Enumerable.Reverse(_objects).ForEach(x =>
                    {
                        context.OnSelectObject(x.Key, false);
                        context.Objects.RemoveAt(x.Key);
                    });
                }
            }
            finally
            {
                context.EndUpdate();
            }
        }

        // IUndoHandler
        public override void Do(RackBase context)
        {
            // An insert unit inserts on Do, while a delete unit deletes on Do. Undo below swaps
            // the two.
            if (_insert)
                Insert(context);
            else
                Delete(context);
        }

        public override void Undo(RackBase context)
        {
            if (_insert)
                Delete(context);
            else
                Insert(context);
        }

        bool _insert;
        bool _prepared;
        /// <summary>
        /// Each pair holds an index in context.Objects and the object that belongs there.
        /// </summary>
        protected List<KeyValuePair<int, RoutableObject>> _objects;
        /// <summary>
        /// These are routes held by other objects, stored with their source and position, so they
        /// can be removed and restored along with the objects.
        /// </summary>
        protected List<SourceRoute> _sourceRoutes;
    }


    class UndoInsertObjects : UndoInsertDeleteObject
    {
        public UndoInsertObjects(RackBase context, int position, IEnumerable<RoutableObject> objects, IEnumerable<SourceRoute> sourceRoutes) : base(true)
        {
            if (objects != null)
                _objects = objects.Zip(Enumerable.Range(0, objects.Count()), (v, k) => new KeyValuePair<int, RoutableObject>(position + k, v)).ToList();

            if (sourceRoutes != null)
                _sourceRoutes = sourceRoutes.ToList();
        }
    }

    class UndoDeleteObjects : UndoInsertDeleteObject
    {
        public UndoDeleteObjects(RackBase context, IEnumerable<RoutableObject> objects, bool deleteConnections) : base(false)
        {
            if (objects != null)
            {
                // Each key is the object's index at construction time, so this unit must be built
                // before the objects are removed.
                _objects = objects.Select(x => new KeyValuePair<int, RoutableObject>(context.Objects.IndexOf(x), x)).ToList();
            }

            if (deleteConnections)
            {
                // Only routes that are not multi-targeted are collected. When deleteConnections is
                // false, _sourceRoutes stays null and Do and Undo leave routes untouched.
                _sourceRoutes = context.FindSourceRoutes(objects).Where(x => !x.Route.IsMultiTargeted).ToList();
            }
        }
    }

    // Move an object
    class UndoMoveObject : UndoUnit<RackBase>
    {
        // Constructor
        public UndoMoveObject(int from, int to)
        {
            _from = from;
            _to = to;
        }

        // IUndoHandler
        public override void Do(RackBase context)
        {
            context.Objects.Move(_from, _to);
        }

        public override void Undo(RackBase context)
        {
            // Moving from _to back to _from reverses the move made by Do.
            context.Objects.Move(_to, _from);
        }

        int _from;
        int _to;
    }

    // Rename an object
    class UndoRenameObject : UndoUnit<RackBase>
    {
        // Constructor
        public UndoRenameObject(RoutableObject obj, string newName)
        {
            _object = obj;
            // The old name is read here, so the unit must be built before the object is renamed.
            _oldName = obj.Name;
            _newName = newName;
        }

        /// <summary>
        /// This is the key the bindings use for the object. An IBindingClass gives its own name, an
        /// IBindable gives its class name, and anything else gives null, which means no binding
        /// rename takes place.
        /// </summary>
        string BindingName
        {
            get
            {
                var bindingClass = _object as IBindingClass;
                if (bindingClass != null)
                    return bindingClass.Name;

                var bindable = _object as IBindable;
                if (bindable != null)
                    return bindable.Class.Name;

                return null;
            }
        }


        // IUndoHandler
        public override void Do(RackBase context)
        {
            // This is read before the name changes and read again after it, at the bindings step.
            // The bindings can then be moved from the old key to the new one.
            var bindingName = BindingName;

            // The transport id is captured before the rename. The metronome then receives it
            // paired with the id the object reports afterwards.
            string oldTransportKey = null;
            var transportable = _object as IObjectWithTransport;
            if (transportable != null)
                oldTransportKey = transportable.GetTransportId();

            _object.Name = _newName;

            // Rename routes
            _renamedRoutes = new List<Route>();
            // Only routes that report a change are recorded, so Undo reverts exactly those routes.
            foreach (var route in context.AllRoutes)
            {
                if (route.ObjectRenamed(_object.Kind, _oldName, _newName))
                    _renamedRoutes.Add(route);
            }

            // Routes owned by the object are told their owner's new name.
            foreach (var route in _object.Routes)
            {
                route.OwnerRenamed(_newName);
            }

            // Rename bindings
            if (bindingName != null)
            {
                // The token returned here is stored so that Undo can pass it back to UndoRename.
                _undoRenameBindings = context.Bindings.ObjectRenamed(bindingName, BindingName);
            }

            // Rename Transport
            if (transportable != null && context is Song song)
            {
                // Transport references are renamed only when the context is a Song.
                song.Metronome.TransportReferenceRenamed(oldTransportKey, transportable.GetTransportId());
            }
        }

        // Handle undo
        public override void Undo(RackBase context)
        {
            // During Undo the id read here is the one under the new name. It is mapped back to the
            // id under the restored old name.
            string oldTransportKey = null;
            var transportable = _object as IObjectWithTransport;
            if (transportable != null)
                oldTransportKey = transportable.GetTransportId();

            // This relies on the _renamedRoutes and binding token filled in by the preceding Do.
            _object.Name = _oldName;

            // Rename back routes
            foreach (var route in _renamedRoutes)
            {
                route.ObjectRenamed(_object.Kind, _newName, _oldName);
            }
            foreach (var route in _object.Routes)
            {
                route.OwnerRenamed(_oldName);
            }


            // Undo name change in bindings
            context.Bindings.UndoRename(_undoRenameBindings);

            // Undo name change in the transport mode
            if (transportable != null && context is Song song)
            {
                song.Metronome.TransportReferenceRenamed(oldTransportKey, transportable.GetTransportId());
            }
        }

        RoutableObject _object;
        string _newName;
        string _oldName;
        List<Route> _renamedRoutes;
        object _undoRenameBindings;
    }

    // Rename a route
    class UndoRenameRoute : UndoUnit<RackBase>
    {
        // Constructor
        public UndoRenameRoute(Route route, string newName)
        {
            _route = route;
            _oldName = route.Name;
            _newName = newName;
        }

        // IUndoHandler
        public override void Do(RackBase context)
        {
            // Before changing to save old name for rename check
            var oldName = ((IBindingClass)_route)?.Name;

            // Rename the route
            _route.Name = _newName;

            // Rename bindings
            if (_route != null)
            {
                // Bindings are re-keyed from the route's name before the change to its name after
                // it. The token is kept for Undo.
                _undoRenameBindings = context.Bindings.ObjectRenamed(oldName, ((IBindingClass)_route).Name);
            }
        }

        // Undo the change
        public override void Undo(RackBase context)
        {
            // The name is restored first, then the bindings are reverted using the token saved by
            // Do.
            _route.Name = _oldName;
            context.Bindings.UndoRename(_undoRenameBindings);
        }

        Route _route;
        string _newName;
        string _oldName;
        object _undoRenameBindings;
    }

    class UndoInsertRoute : UndoUnit<RackBase>
    {
        public UndoInsertRoute(RoutableObject obj, Route route, int pos)
        {
            // -1 is resolved to an append position now. For example, an object with 4 routes gets
            // position 4. Undo removes by that index, so the route list must be unchanged in
            // between.
            if (pos == -1)
                pos = obj.Routes.Count;

            this.Description = Translation.T("New Route");

            _object = obj;
            _route = route;
            _position = pos;
        }

        public override void Do(RackBase context)
        {
            _object.Routes.Insert(_position, _route);
        }

        public override void Undo(RackBase context)
        {
            // Removal is by index, so this takes out whatever route now sits at _position.
            _object.Routes.RemoveAt(_position);
        }

        private RoutableObject _object;
        private Route _route;
        private int _position;
    }

    class UndoMoveRoute : UndoUnit<RackBase>
    {
        public UndoMoveRoute(RoutableObject obj, int from, int to)
        {
            this.Description = Translation.T("Move Route");
            _object = obj;
            _from = from;
            _to = to;
        }

        public override void Do(RackBase context)
        {
            _object.Routes.Move(_from, _to);
        }

        public override void Undo(RackBase context)
        {
            // Swapping the indexes reverses the move made by Do.
            _object.Routes.Move(_to, _from);
        }

        RoutableObject _object;
        int _from;
        int _to;
    }


    class UndoDeleteRoute : UndoUnit<RackBase>
    {
        public UndoDeleteRoute(Route route)
        {
            this.Description = Translation.T("Delete Route");
            // The owner and index are captured at construction, so Undo puts the route back at the
            // same slot.
            _object = route.Owner;
            _route = route;
            _position = _object.Routes.IndexOf(_route);
        }

        public override void Do(RackBase context)
        {
            // Do removes the route by reference rather than by the stored index.
            _object.Routes.Remove(_route);
        }

        public override void Undo(RackBase context)
        {
            _object.Routes.Insert(_position, _route);
        }

        private RoutableObject _object;
        private Route _route;
        private int _position;
    }

    class UndoEditRouteTarget : UndoUnit<RackBase>
    {
        public UndoEditRouteTarget(Route route, RoutableObject newTarget, string newTargetPort)
        {
            this.Description = Translation.T("Edit Route");

            _route = route;

            // A null newTarget clears the target: the name becomes null and the kind becomes None.
            _newTarget = newTarget?.Name;
            _newTargetKind = newTarget?.Kind ?? RoutableObjectKind.None;
            _newTargetPort = newTargetPort;

            // The old target is read at construction, before any Do has run.
            _oldTarget = route.TargetName;
            _oldTargetKind = route.TargetKind;
            _oldTargetPort = route.TargetPort;
        }

        public override void Do(RackBase context)
        {
            _route.SetTarget(_newTargetKind, _newTarget, _newTargetPort);
        }

        public override void Undo(RackBase context)
        {
            _route.SetTarget(_oldTargetKind, _oldTarget, _oldTargetPort);
        }


        private Route _route;

        private string _newTarget;
        RoutableObjectKind _newTargetKind;
        private string _newTargetPort;

        private string _oldTarget;
        RoutableObjectKind _oldTargetKind;
        private string _oldTargetPort;

    }


    class UndoEditRouteSourcePort : UndoUnit<RackBase>
    {
        public UndoEditRouteSourcePort(Route route, string newSourcePort)
        {
            this.Description = Translation.T("Edit Route");

            _route = route;
            _newSourcePort = newSourcePort;
            // The old port is captured at construction, so the unit must be built before the port
            // is changed.
            _oldSourcePort = route.SourcePort;
        }

        public override void Do(RackBase context)
        {
            _route.SourcePort = _newSourcePort;
        }

        public override void Undo(RackBase context)
        {
            _route.SourcePort = _oldSourcePort;
        }

        private Route _route;
        private string _newSourcePort;
        private string _oldSourcePort;
    }

}
