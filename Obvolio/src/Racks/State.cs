/*
 * A named state of a rack, holding its id, an optional second id for a non-linked copy, a program
 * number, a color and flags, all stored as JSON fields. Saving makes every object with state save
 * under the id. When the id is shared by more than one state, it also allocates the non-linked id
 * once and builds non-linked states from it. Color and Edit notify the owner, and the other
 * setters do not. Most members dereference Owner, so it must be set before they are used.
 */
using System;
using Topten.JsonKit;
using Obvolio.Core;

namespace Obvolio.Racks
{
    public class State
    {
        [Json("id")]
        private long _id;            // Cached Song ID

        [Json("idNonLinked")]
        private long _idNonLinked;   // ID of empty non-linked state if needed

        [Json("name")]        
        private string _name;

        [Json("locked")]
        private bool _locked;

        [Json("resetOnLoad")]
        private bool _resetOnLoad;

        /// <summary>
        /// The value read from the deprecated "programNumber" key is converted by OldProgramNumber
        /// and saved back under this key.
        /// </summary>
        [Json("bankedProgramNumber")]
        private int _programNumber;

        [Json("color")]
        private BasicColor _color;

        // Constructor
        public State()
        {
        }

        public State(long id, string name, int programNumber)
        {
            _id = id;
            _idNonLinked = 0;
            _name = name;
            _programNumber = programNumber;
        }

        // Associated Song
        public RackBase Owner { get; internal set; }

        /// <summary>
        /// Does nothing while no owner is attached, so a state built before it is added to an owner
        /// raises no change event.
        /// </summary>
        private void OnChanged()
        {
            if (Owner != null)
                Owner.FireStateChanged(this);
        }


        // Cached song ID
        public long id 
        { 
            get
            {
                return _id;
            }
            
            internal set
            {
                _id = value;
            }
        }


        // Non-linked state id
        public long idNonLinked
        {
            get
            {
                return _idNonLinked;
            }
            internal set
            {
                _idNonLinked = value;
            }
        }


        // Name
        public string Name
        {
            get
            {
                return _name;
            }

            internal set
            {
                _name = value;
            }
        }

        public bool Locked
        {
            get
            {
                return _locked;
            }

            internal set
            {
                _locked = value;
            }
        }


        // Reset on load
        public bool ResetOnLoad
        {
            get
            {
                return _resetOnLoad;
            }

            internal set
            {
                _resetOnLoad = value;
            }
        }

        // Program number used for performance mode
        public int ProgramNumber
        {
            get
            {
                return _programNumber;
            }
            // Unlike Color and Edit, this setter raises no change event.
            set
            {
                _programNumber = value;
            }
        }

        /// <summary>
        /// Write-only, so older files that carry this key still load, but the value is always
        /// written back under "bankedProgramNumber".
        /// </summary>
        [Json("programNumber", Deprecated=true)]
        int OldProgramNumber
        {
            set
            {
                _programNumber = Obvolio.Core.ProgramNumber.FromProgramMask(value);
            }
        }

        public BasicColor Color
        {
            get
            {
                return _color;
            }

            set
            {
                _color = value;
                OnChanged();
            }
        }

        /// <summary>
        /// Sets all three fields before a single OnChanged call, so the owner sees one change for
        /// each edit.
        /// </summary>
        public void Edit(string newName, int newProgramNumber, bool resetOnLoad)
        {
            _name = newName;
            _programNumber = newProgramNumber;
            _resetOnLoad = resetOnLoad;
            OnChanged();
        }


        // Is this a clone?
        public bool IsLinkedClone
        {
            get
            {
                // A state counts as a linked clone when the owner reports its id in use more than
                // once; for example, two states sharing an id give a usage of 2.
                return Owner.StateUsage(_id) > 1;
            }
        }


        // Internal version of save (doesn't refresh the UI)
        internal void SaveInternal()
        {
            // Every object saves under the shared id first, so the non-linked states created below
            // copy fresh data.
            Owner.ObjectsWithState.ForEach(x => x.StateManager.SaveState(_id));

            if (IsLinkedClone)
            {
                // Allocate a non-linked state id (if needed)
                if (_idNonLinked == 0)
                {
                    // Allocated only once and then reused on later saves, so the non-linked id
                    // stays stable.
                    _idNonLinked = Owner.AllocateStateId();
                }

                // Create non-linked states
                Owner.ObjectsWithState.ForEach(x => x.StateManager.CreateNonLinkedState(_id, _idNonLinked));
            }
        }


        // Save to actual song state
        public void Save()
        {
            // Order: save the data, clear the external state, make this state current, clear the
            // modified flag, then report the status.
            SaveInternal();
            Owner.SetExternalState(null);
            Owner.MakeStateCurrentAfterSave(this);
            Owner.SetModified(false, ModifySource.StateSaved);
            ObvolioApp.Instance.Environment.WriteStatusText(string.Format("Saved State '{0}'", Name));
        }


        // Are we the current song?
        public bool IsCurrent
        {
            get
            {
                return Owner.CurrentState == this;
            }
        }
    }


}
