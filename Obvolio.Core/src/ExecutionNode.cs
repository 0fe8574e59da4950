/*
 * Base class for objects that run inside an ExecutionGroup. Assigning Group moves the node between
 * groups, and subclasses can react to group changes and to engine start.
 */
using System;

namespace Obvolio.Core
{
    public class ExecutionNode : InteropObject
    {
        protected ExecutionNode()
        {
        }

        protected ExecutionNode(IntPtr handle) : base (handle)
        {
        }

        public override void Dispose()
        {
            // Leaves the group through the setter before the handle is released.
            Group = null;
            base.Dispose();
        }

        ExecutionGroup _group;

        public ExecutionGroup Group 
        { 
            get 
            {
                return _group; 
            }
            set
            {
                // Reassigning the same group does nothing. Otherwise the node leaves the old group
                // before joining the new one, and OnExecutionGroupChanged runs after both steps.
                if (_group == value)
                    return;

                if (_group != null)
                    _group.RemoveNode(this);

                _group = value;

                if (_group != null)
                    _group.AddNode(this);

                OnExecutionGroupChanged();
            }
        }

        protected virtual void OnExecutionGroupChanged()
        {
        }
        
        public bool IsStarted
        {
            get { return _group != null && _group.IsStarted; }
        }

        internal void WillStart(CoreEngine engine)
        {
            OnWillStart(engine);
        }

        protected virtual void OnWillStart(CoreEngine engine)
        {
        }
    }
}
