/*
 * Collects ExecutionNode objects under one native execution group that runs on a CoreEngine. Nodes
 * join and leave through ExecutionNode.Group, which calls AddNode and RemoveNode here. Start calls
 * WillStart on every current node before the native start, and a node that joins a running group
 * gets WillStart at once. Stopping is asynchronous. The native side is given a callback, and
 * Engine is cleared and OnDidStop called only when that callback runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Core
{
    public class ExecutionGroup : InteropObject
    {
        enum InvokeID
        {
            Start,
            Stop,
            AddNode,
            RemoveNode,
        }

        public ExecutionGroup(Profiler.IRootObjectName profilerReference) : base (Interop.Construct(ObjectID.ExecutionGroup, System.IntPtr.Zero))
        {
            // The handle is registered with the profiler here and revoked in OnDestroyingHandle.
            Profiler.RegisterRootObject(Handle, profilerReference);
        }

        protected override void OnDestroyingHandle()
        {
            Profiler.RevokeRootObject(Handle);
            base.OnDestroyingHandle();
        }

        public override void Dispose()
        {
            // A copy of the list is iterated because setting Group to null calls RemoveNode, which
            // removes the node from _nodes.
            _nodes.ToList().ForEach(x => x.Group = null);
            _nodes.Clear();
            base.Dispose();
        }

        CoreEngine _engine;
        Action _callback;

        public void Start(CoreEngine engine)
        {
            if (_engine != null)
                throw new InvalidOperationException("Execution group already started");

            OnWillStart(engine);            
            _engine = engine;
            Invoke((int)InvokeID.Start, engine.Handle);
        }

        public void Stop()
        {
            // Does nothing when the group is not started or when a stop is already pending.
            if (_engine == null || _callback != null)
                return;

            // The field keeps the delegate referenced until it runs. While it is non-null, it also
            // marks a stop as pending.
            _callback = () =>
            {
                var prevEngine = _engine;
                _engine = null;
                OnDidStop(prevEngine);
                _callback = null;
            };

            Invoke((int)InvokeID.Stop, _callback);
        }

        public bool IsStarted
        {
            get { return _engine != null; }
        }

        public CoreEngine Engine
        {
            get { return _engine; }
        }

        protected virtual void OnWillStart(CoreEngine engine)
        {
            for (int i = _nodes.Count - 1; i >= 0; i--)
                _nodes[i].WillStart(engine);
        }

        protected virtual void OnDidStop(CoreEngine engine)
        {

        }

        List<ExecutionNode> _nodes = new List<ExecutionNode>();

        internal void AddNode(ExecutionNode node)
        {
            _nodes.Add(node);
            if (_engine!=null)
                node.WillStart(_engine);
            Invoke((int)InvokeID.AddNode, node.Handle);
        }

        internal void RemoveNode(ExecutionNode node)
        {
            _nodes.Remove(node);
            Invoke((int)InvokeID.RemoveNode, node.Handle);
        }
    }
}
