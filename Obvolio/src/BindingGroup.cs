/*
 * Groups bindings under a name, with display, enabled, colour and notes settings, and relays every
 * change to its item list up to the owning BindingManager. The item list's callbacks go to private
 * handlers. Each handler keeps the binding's OwningGroup in step and forwards the event, so the
 * manager can assign IDs, bind or unbind, and re-sort. Property setters call OnChanged, which
 * refreshes the display and marks the owner modified. The state manager can save and restore the
 * enabled, notes and colour values, and it selects them with the bit flags in Behaviour.
 */
using Obvolio.Racks;
using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Core;
using Topten.JsonKit;

namespace Obvolio
{
    // A collection of Bindings
    public class BindingGroup : IObjectWithState, IStateManagerSite<BindingGroup.SavedState>, IObjectWithBasicColor
    {
        /// <summary>
        /// Private so that every add, insert, remove and move passes through the callbacks wired in
        /// the constructor.
        /// </summary>
        private ObservableList<Binding> _items = new ObservableList<Binding>();
        [Json(Name = "name")]
        string _name;
        [Json(Name = "expanded")]
        bool _expanded;
        [Json(Name = "enabled")]
        bool _enabled = true;
        [Json(Name = "slotColor")]
        BasicColor _slotColor;
        [Json(Name = "userNotes")]
        string _userNotes;
        /// <summary>
        /// The constructor creates this field, so it already holds an instance when JSON loading
        /// runs.
        /// </summary>
        [Json(Name = "stateManager", KeepInstance = true)]
        StateManager<SavedState> _stateManager;
        /// <summary>
        /// The manager's UniqueCheck may rewrite this while the group is being added, so it is only
        /// settled once the group has an owner.
        /// </summary>
        [Json(Name = "uniqueID")]
        public int UniqueID;

        /// <summary>
        /// Behaviour.Implemented combines the three flags (0x7), which are the values SaveState and
        /// LoadState handle; Behaviour.Default is 0.
        /// </summary>
        public BindingGroup()
        {
            _items.onItemAdding = OnBindingAdding;
            _items.onItemAdded = OnBindingAdded;
            _items.onItemRemoved = OnBindingRemoved;
            _items.onItemMoved = OnBindingMoved;
            _stateManager = new StateManager<SavedState>(this, Behaviour.Default, Behaviour.Implemented);
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one starts the group expanded.
        /// </summary>
        public BindingGroup(string name) : this()
        {
            _name = name;
            _expanded = true;
        }

        public event Action UpdateDisplay;
        public virtual void OnUpdateDisplay()
        {
            if (UpdateDisplay!=null)
                UpdateDisplay();
        }

        /// <summary>
        /// Does nothing while the group has no owner.
        /// </summary>
        public virtual void OnModified(bool notifyParentSong)
        {
            if (Owner!=null)
                Owner.SetModified(notifyParentSong);
        }

        public void OnChanged(bool notifyParentSong)
        {
            OnUpdateDisplay();
            OnModified(notifyParentSong);
        }

        /// <summary>
        /// The setter always raises OnChanged, even when the name is the same, and it never
        /// notifies the parent song.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnChanged(false);
            }
        }

        /// <summary>
        /// Expanded is a view setting, so a change only refreshes the display and does not mark
        /// anything modified.
        /// </summary>
        public bool Expanded
        {
            get { return _expanded; }
            set
            {
                if (_expanded != value)
                {
                    _expanded = value;
                    OnUpdateDisplay();
                }
            }
        }

        /// <summary>
        /// The behaviour lookup decides whether the parent song is notified. The bindings are told
        /// only after _enabled is updated, so they read the new value.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    OnChanged(_stateManager.GetBehaviour(Behaviour.Enabled));

                    // Let each binding know that it's parent group's enabled state changed
                    foreach (var b in _items)
                    {
                        b.OnGroupEnabledChanged();
                    }
                }
            }
        }

        public BasicColor SlotColor
        {
            get { return _slotColor; }
            set
            {
                _slotColor = value;
                OnChanged(_stateManager.GetBehaviour(Behaviour.SlotColor));
            }
        }

        /// <summary>
        /// Unlike Enabled and SlotColor, this uses the external behaviour lookup to decide song
        /// notification.
        /// </summary>
        public string UserNotes
        {
            get { return _userNotes; }
            set
            {
                _userNotes = value;
                OnChanged(_stateManager.GetExternalBehaviour(Behaviour.UserNotes));
            }
        }

        public BindingManager Owner { get; set; }

        /// <summary>
        /// Runs before the binding enters the list, so the owner can make its UniqueID unique
        /// first.
        /// </summary>
        private void OnBindingAdding(int pos, Binding item)
        {
            if (Owner != null)
                Owner.OnBindingAdding(this, pos, item);
        }
        /// <summary>
        /// OwningGroup is set before the owner is notified, so the owner's bind and sort steps
        /// already see the binding's group.
        /// </summary>
        private void OnBindingAdded(int pos, Binding item)
        {
            item.OwningGroup = this;
            if (Owner != null)
                Owner.OnBindingAdded(this, pos, item);
            OnUpdateDisplay();
        }
        /// <summary>
        /// The owner is notified while OwningGroup still points here, and only then is the link
        /// cleared.
        /// </summary>
        private void OnBindingRemoved(int pos, Binding item)
        {
            if (Owner != null)
                Owner.OnBindingRemoved(this, pos, item);
            item.OwningGroup = null;
            OnUpdateDisplay();
        }
        /// <summary>
        /// Unlike add and remove, a move does not refresh this group's display.
        /// </summary>
        private void OnBindingMoved(int from, int to)
        {
            if (Owner != null)
                Owner.OnBindingMoved(this, from, to);
        }

        /*
         * Access to the bindings are done via this class so that
         * the BindingManager can maintain any extra house keeping
         * relating to SortOrder or Binding/Unbinding.
         */
        public IEnumerable<Binding> Items
        {
            get
            {
                return _items;
            }
        }

        public void Add(Binding binding)
        {
            _items.Add(binding);
        }

        public int Count
        {
            get
            {
                return _items.Count;
            }
        }
        public int IndexOf(Binding binding)
        {
            return _items.IndexOf(binding);
        }

        public void Insert(int position, Binding binding)
        {
            _items.Insert(position, binding);
        }

        public void RemoveAt(int position)
        {
            _items.RemoveAt(position);
        }

        /// <summary>
        /// The indexer is read-only; changes must go through Insert, RemoveAt or Move so that the
        /// callbacks fire.
        /// </summary>
        public Binding this[int index]
        {
            get
            {
                return _items[index];
            }
        }

        public void Move(int from, int to)
        {
            _items.Move(from, to);
        }

        /// <summary>
        /// Always raises Activity with true.
        /// </summary>
        internal void OnActivity()
        {
            if (Activity != null)
                Activity(true);
        }

        public event Action<bool> Activity;

        /// <summary>
        /// For example, UniqueID 7 gives "binding.7".
        /// </summary>
        public string id
        {
            get
            {
                return string.Format("binding.{0}", UniqueID);
            }
        }

        #region IStateManagerSite and IObjectWithState

        /// <summary>
        /// Each field matches one Behaviour flag.
        /// </summary>
        class SavedState : StateBase
        {
            [Json(Name = "enabled")]
            public bool Enabled;
            [Json(Name = "slotColor")]
            public BasicColor SlotColor;
            [Json(Name = "userNotes")]
            public string UserNotes;
        }

        string IObjectWithState.ObjectKindDisplayName
        {
            get { return Translation.T("Binding Group"); }
        }

        IStateManager IObjectWithState.StateManager
        {
            get { return _stateManager; }
        }

        /// <summary>
        /// Null unless the group is owned by a manager that itself has an owner.
        /// </summary>
        RackBase IObjectWithState.RackBase
        {
            get { return Owner == null ? null : Owner.Owner; }
        }

        /// <summary>
        /// Yields nothing while the group is unowned; otherwise it yields the three implemented
        /// behaviours.
        /// </summary>
        IEnumerable<StateBehaviour> IObjectWithState.GetSupportedBehaviours()
        {
            if (Owner == null)
                yield break;
            yield return new StateBehaviour(Behaviour.Enabled, Translation.T("Enabled"));
            yield return new StateBehaviour(Behaviour.UserNotes, Translation.T("Comments"));
            yield return new StateBehaviour(Behaviour.SlotColor, Translation.T("Color"));
        }

        string IStateManagerSite<SavedState>.ObjectKindName
        {
            get { return "BindingGroup"; }
        }

        /*
         * The following properties map the IObjectWithState equivalents
         * (because we're using explicit interface implementations).  This
         * allows the object to use the interface properties but also
         * makes it easier for other classes to access them.
         */
        BasicColor IObjectWithBasicColor.Color { get { return SlotColor; } set { SlotColor = value; } }

        /// <summary>
        /// Copies all three values whatever set is passed in; LoadState and MergeStates apply the
        /// behaviour filter.
        /// </summary>
        SavedState IStateManagerSite<SavedState>.SaveState(StateBehaviourSet behaviours)
        {
            var state = new SavedState();
            state.Enabled = _enabled;
            state.UserNotes = _userNotes;
            state.SlotColor = _slotColor;
            return state;
        }

        /// <summary>
        /// A missing state carries no behaviour flags (Default is 0).
        /// </summary>
        SavedState IStateManagerSite<SavedState>.CreateMissingState()
        {
            var state = new SavedState();
            state.SavedBehaviour = Behaviour.Default;
            return state;
        }

        /// <summary>
        /// Writes the fields directly instead of going through the setters, then raises a single
        /// OnChanged(false) only if at least one flag matched.
        /// </summary>
        void IStateManagerSite<SavedState>.LoadState(SavedState state, StateBehaviourSet behaviours)
        {
            bool updated = false;
            if (behaviours.Contains(Behaviour.Enabled))
            {
                _enabled = state.Enabled;
                updated = true;
            }
            if (behaviours.Contains(Behaviour.UserNotes))
            {
                _userNotes = state.UserNotes;
                updated = true;
            }
            if (behaviours.Contains(Behaviour.SlotColor))
            {
                _slotColor = state.SlotColor;
                updated = true;
            }

            if (updated)
                OnChanged(false);
        }

        /// <summary>
        /// Overwrites only the selected fields of the internal state with the external values.
        /// </summary>
        void IStateManagerSite<SavedState>.MergeStates(SavedState stateInternal, SavedState stateExternal, StateBehaviourSet behaviours)
        {
            if (behaviours.Contains(Behaviour.Enabled))
                stateInternal.Enabled = stateExternal.Enabled;
            if (behaviours.Contains(Behaviour.UserNotes))
                stateInternal.UserNotes = stateExternal.UserNotes;
            if (behaviours.Contains(Behaviour.SlotColor))
                stateInternal.SlotColor = stateExternal.SlotColor;
        }
        
        /// <summary>
        /// Expects Owner to be set.
        /// </summary>
        void IStateManagerSite<SavedState>.SetModified(bool notifyParentSong)
        {
            Owner.SetModified(notifyParentSong);
        }
        #endregion

        /// <summary>
        /// Bit flags that are combined into behaviour sets; for example, Enabled | SlotColor is
        /// 0x5.
        /// </summary>
        public class Behaviour
        {
            public const int Enabled = 0x00001;
            public const int UserNotes = 0x00002;
            public const int SlotColor = 0x00004;

            public const int Implemented = 0x00001 | 0x00002 | 0x00004;
            public const int Default = 0x00000;
        }
    }
}
