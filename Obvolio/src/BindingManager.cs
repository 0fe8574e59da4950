using Obvolio.Core;
using Obvolio.Utils;
using Topten.JsonKit;
using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Racks;

namespace Obvolio
{
    /*
     * Maintains the collection of bindings and provides a single
     * place to rebind, unbind and change them.
     * 
     * Apart from that , this class is just a container and directly
     * manipulates stuff.  It's up to the controlling container object (ie: the
     * concept of a "Rack") to make undoable changes.
     */
    public class BindingManager
    {
        private IEnumerable<Binding> _loadBindings;
        private bool _bound;
        private ObservableList<BindingGroup> _groups = new ObservableList<BindingGroup>();
        /// <summary>
        /// The default group is found by this translated name, so a group renamed away from it
        /// stops being the default and a new one is created on demand.
        /// </summary>
        private static string DefaultGroupName = Translation.T("General");

        public BindingManager()
        {
            _groups.onItemAdding = OnGroupAdding;
            _groups.onItemAdded = OnGroupAdded;
            _groups.onItemRemoved = OnGroupRemoved;
            _groups.onItemMoved = OnGroupMoved;

            // Add default group
            _groups.Add(new BindingGroup(DefaultGroupName));
        }

        public ObservableList<BindingGroup> Groups 
        {
            get
            {
                return _groups;
            }
        }

        public BindingGroup DefaultGroup 
        {
            get
            {
                // Matching by name means a user group that happens to carry this name is taken as
                // the default.
                var g = _groups.FirstOrDefault(x => x.Name == DefaultGroupName);
                if (g == null)
                {
                    // Adding goes through the group callbacks, so the new group gets a unique ID
                    // and an owner like any other.
                    _groups.Add(g = new BindingGroup(DefaultGroupName));
                }

                return g;
            }
        }

        // Binding group added/removed/moved events
        public event Action<BindingManager, int, BindingGroup> GroupAdded;
        public event Action<BindingManager, int, BindingGroup> GroupRemoved;
        public event Action<BindingManager, int, int> GroupMoved;

        // Binding added/removed/moved events
        public event Action<BindingManager, BindingGroup, int, Binding> BindingAdded;
        public event Action<BindingManager, BindingGroup, int, Binding> BindingRemoved;
        public event Action<BindingManager, BindingGroup, int, int> BindingMoved;

        void OnGroupAdding(int pos, BindingGroup group)
        {
            // Make sure group uniqueID is unique
            UniqueCheck(ref group.UniqueID);
            foreach (var i in group.Items)
            {
                UniqueCheck(ref i.UniqueID);
            }
        }
        void OnGroupAdded(int pos, BindingGroup group)
        {
            group.Owner = this;
            // Bindings only attach when the manager is bound; otherwise Bind() attaches them
            // later.
            if (_bound)
            {
                foreach (var i in group.Items)
                    i.Bind();
            }

            ApplySortOrder();
            if (GroupAdded != null)
                GroupAdded(this, pos, group);
        }
        void OnGroupRemoved(int pos, BindingGroup group)
        {
            if (_bound)
            {
                foreach (var i in group.Items)
                    i.Unbind();
            }
            if (GroupRemoved != null)
                GroupRemoved(this, pos, group);
            // Owner is cleared last so GroupRemoved handlers can still reach the manager through
            // the group.
            group.Owner = null;
        }

        void OnGroupMoved(int from, int to)
        {
            if (GroupMoved != null)
                GroupMoved(this, from, to);
            ApplySortOrder();
        }

        public void SetModified(bool notifyParentSong)
        {
            Owner.SetModified(notifyParentSong, ModifySource.BindingContext);
        }

        // The collection of all bindings
        public IEnumerable<Binding> AllBindings
        {
            get
            {
                return _groups.SelectMany(x => x.Items);
            }

            set
            {
                // The setter only stashes loaded bindings; they are placed into groups by
                // OnDidLoad after groups have loaded.
                _loadBindings = value;
            }
        }

        public IEnumerable<BindingGroup> AllGroups
        {
            get
            {
                return _groups;
            }
            set
            {
                // Clearing triggers removal callbacks for existing groups, including the default
                // group made by the constructor.
                _groups.Clear();
                _groups.AddRange(value);
            }
        }

        internal void OnWillSave()
        {
        }

        // Move any loaded bindings into their groups
        internal void OnDidLoad()
        {
            if (_loadBindings == null)
                return;

            // Duplicate group UniqueIDs would make ToDictionary throw.
            var groupMap = _groups.ToDictionary(x => x.UniqueID, x => x);
            foreach (var b in _loadBindings)
            {
                BindingGroup group;
                if (!groupMap.TryGetValue(b.loadedGroupId, out group))
                    group = DefaultGroup;
                group.Add(b);
            }

            // Released so a second call does nothing.
            _loadBindings = null;
        }

        public void ApplySortOrder()
        {
            // Sort orders are only assigned while bound; Bind() applies them on entry.
            if (!_bound)
                return;

            int i = 0;
            foreach (var b in AllBindings)
            {
                // Index runs across all groups in group order, so order is global, e.g. 3 bindings
                // in group 1 and 2 in group 2 give 0 to 4.
                b.SetSortOrder(Owner.SortOrder, i++);
            }
        }

        // A unique-id that gets incremented when
        // bindings are created.  This is just to make sure
        // we don't reuse one
        [Json] 
        public int nextUniqueID = 1;

        // Set the undo manager
        public UndoManager<RackBase> UndoManager { get; set; }

        // The owning object
        public RackBase Owner { get; internal set; }

        #region Binding/Unbinding

        // Bind all bindings
        public void Bind()
        {
            if (!_bound)
            {
                // Set before ApplySortOrder, which returns early while unbound.
                _bound = true;
                ApplySortOrder();
                AllBindings.ForEach(x => x.Bind());
            }
        }

        public void Unbind()
        {
            if (_bound)
            {
                AllBindings.ForEach(x => x.Unbind());
                // Cleared after unbinding so removal paths still see the bound state during the
                // loop.
                _bound = false;
            }
        }

        public void Rebind()
        {
            if (_bound)
            {
                Unbind();
                Bind();
            }
        }

        public void Rebind(IBindable assignable)
        {
            // The list is copied first because rebinding may change the collection being
            // enumerated.
            foreach (var b in AllBindings.Where(x => x.UsesObject(assignable)).ToList())
            {
                b.Rebind();
            }
        }

        #endregion

        private void UniqueCheck(ref int id)
        {
            // Checks against every group and binding ID together, so groups and bindings share one
            // ID space.
            Obvolio.Utils.Unique.Check(ref id, ref nextUniqueID, AllGroups.Select(x=>x.UniqueID).Concat(AllBindings.Select(x=>x.UniqueID)));
        }

        internal void OnBindingAdding(BindingGroup group, int pos, Binding item)
        {
            // Make sure uniqueID is unique
            UniqueCheck(ref item.UniqueID);
        }

        internal void OnBindingAdded(BindingGroup group, int pos, Binding item)
        {
            if (_bound)
                item.Bind();

            if (BindingAdded != null)
                BindingAdded(this, group, pos, item);

            ApplySortOrder();
        }

        internal void OnBindingRemoved(BindingGroup group, int pos, Binding item)
        {
            if (BindingRemoved != null)
                BindingRemoved(this, group, pos, item);
            if (_bound)
                item.Unbind();
        }
        internal void OnBindingMoved(BindingGroup group, int from, int to)
        {
            if (BindingMoved != null)
                BindingMoved(this, group, from, to);
            ApplySortOrder();
        }

        public void InsertGroup(int pos, BindingGroup group)
        {
            if (pos < 0)
            {
                // A negative position appends at the end.
                pos = _groups.Count;
            }

            UndoManager.Do(null, new UndoInsertGroup(this, pos, group));
        }
        public void DeleteGroup(BindingGroup group)
        {
            UndoManager.Do(null, new UndoDeleteGroup(group));
        }
        public void MoveGroup(int from, int to)
        {
            UndoManager.Do(null, new UndoMoveGroup(this, from, to));
        }
        public void RenameGroup(BindingGroup group, string newName)
        {
            UndoManager.Do(null, new UndoRenameGroup(this, group, newName));
        }

        public void InsertBinding(BindingGroup group, int pos, Binding binding)
        {
            if (group == null)
            {
                group = DefaultGroup;
            }

            if (pos < 0)
            {
                pos = group.Count;
            }

            UndoManager.Do(null, new UndoInsert(group, pos, binding));
        }

        public void DeleteBinding(Binding binding)
        {
            // Throws if the binding has no owning group.
            UndoManager.Do(null, new UndoDelete(binding.OwningGroup, binding.OwningGroup.IndexOf(binding)));
        }

        public void MoveBinding(BindingGroup group, int from, int to)
        {
            UndoManager.Do(null, new UndoMove(group, from, to));
        }

        public void MoveBindings(IEnumerable<Binding> bindingsIn, BindingGroup targetGroup, int position)
        {
            if (targetGroup == null)
                return;

            if (position < 0)
            {
                position = targetGroup.Count;
            }

            var bindings = bindingsIn.ToList();
            if (bindings.Count == 0)
                return;

            // Several moves are wrapped in one undo group so a single undo reverses them all; a
            // single move stays a plain undo unit.
            if (bindings.Count > 1)
                UndoManager.StartGroup(Translation.T("Move Bindings"));

            foreach (var b in bindings)
            {
                if (targetGroup == b.OwningGroup)
                {
                    int fromIndex=targetGroup.IndexOf(b);
                    // Removing an item from before the target slot in the same group shifts the
                    // target down by one, e.g. moving index 1 to position 4 inserts at 3.
                    if (fromIndex < position)
                        position--;
                }
                UndoManager.Do(null, new UndoMoveToGroup(b, targetGroup, position));
                // Keeps the moved bindings contiguous and in their given order.
                position++;
            }

            if (bindings.Count > 1)
                UndoManager.EndGroup();

        }

        /*
         * This method is called when an object(/ie: Eq/Pedal/Aux Output etc...)
         * is about to be deleted and all bindings referring to it need
         * to be deleted.
         * Called by the owing rack container.
         */
        public void ObjectDeleted(string name)
        {
            if (String.IsNullOrEmpty(name))
                return;
            // Copied to a list first because each delete removes from the collection being
            // enumerated.
            AllBindings.Where(x => x.SourceObject == name || x.TargetObject == name).ToList().ForEach(x => DeleteBinding(x)); 
        }

        /**
         * This object is called when an object
         * is about to be renamed.  References to
         * the old name in bindings need to be renamed.
         * 
         * @param from The old name
         * @param to The new name
         **/
        internal object ObjectRenamed(string from, string to)
        {
            var list = new List<Binding.RenameEntry>();
            foreach (var b in AllBindings)
            {
                b.ObjectRenamed(from, to, list);
            }
            // Null means nothing was renamed; UndoRename accepts it and does nothing.
            if (list.Count == 0)
                return null;
            return list;
        }

        internal void UndoRename(object o)
        {
            if (o == null)
            {
                return;
            }
            var list = (List<Binding.RenameEntry>)o;
            foreach (var i in list)
            {
                i.Binding.UndoRename(i);
            }
        }

        /*
         * The controller source object (eg: Eq/Pedal etc...) informs
         * the binding manager when a trigger event occurs so we can
         * kick off any trigger bindings
         */
        public void InvokeTrigger(string SourceObject, int BindingPointID, int customNumber = 0)
        {
            if (!Edition.Has(Feature.ActionItems))
                return;

            // Create a scheduler to adjust timings at runtime
            var scheduler = new BindingScheduler();

            // Can't do this on a separate thread.  We ended up with
            // binding/unbinding executed on different threads which
            // leaves native stuff all hosed up
            foreach (var b in AllBindings)
                b.InvokeTrigger(SourceObject, BindingPointID, customNumber, scheduler);
        }

        internal BindingScheduler Scheduler
        {
            get { return _bindingScheduler; }
        }

        public void ResendAll()
        {
            foreach (var b in AllBindings)
                b.Resend();
        }

        public event Action<int, bool> SelectObject;

        internal void OnSelectObject(int obj, bool select)
        {
            if (SelectObject != null)
                SelectObject(obj, select);
        }

        private BindingScheduler _bindingScheduler = new BindingScheduler();
    }

}
