using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Wiring
{
    /// <summary>
    /// This class handles automatic layout of the wiring diagram.
    ///
    /// The idea is to first create an instance of this class, add all the
    /// inputs and outputs of the patch and then add each node as it's created.
    /// 
    /// For nodes that don't have a predefined location, calling Resolve will automatically
    /// layout the patch using left-right columns and basic weighting that prioritizes
    /// the immediate inputs of the last placed node (to minimize wire crossings).
    /// 
    /// Pre-layout nodes may be added as required and will be avoided when placing
    /// automatically laid out objects.
    /// </summary>
    class AutoLayout
    {
        /// <summary>
        /// Information and flags about each automatically laid out node.
        /// </summary>
        class Node
        {
            public object Object;
            public int Area;
            public List<Node> Inputs = new List<Node>();
            public List<Node> Outputs = new List<Node>();
            /// <summary>
            /// -1 marks an unresolved column and a Row of -1 marks an unplaced node; IsPlaced tests
            /// only Row.
            /// </summary>
            public int Column = -1;
            public int Row = -1;
            public bool AutoPlaced = true;

            public bool IsPlaced => Row >= 0;

            /// <summary>
            /// Columns are resolved lazily and cached, so each node's inputs are visited at most
            /// once. Input-area nodes are pinned to column 0 and sourceless nodes to column 1.
            /// Every other node sits one column right of its deepest input, so inputs A at column 1
            /// and B at column 3 put the node at column 4. A cycle among unresolved nodes recurses
            /// without end, because Column is only set after the inputs resolve.
            /// </summary>
            public int ResolveColumn()
            {
                if (Column < 0)
                {
                    if (Area == -1)
                        Column = 0;
                    else if (Inputs.Count == 0)
                        Column = 1;
                    else
                        Column = Inputs.Max(x => x.ResolveColumn()) + 1;
                }
                return Column;
            }

        }

        Dictionary<object, Node> _nodeMap = new Dictionary<object, Node>();
        List<Node> _priorityQueue = new List<Node>();
        int _maxClaimedRow = -1;
        int _maxClaimedCol = -1;
        /// <summary>
        /// Set of (column, row) cells already taken. Tuple compares by value, so a fresh Tuple
        /// works as a lookup key.
        /// </summary>
        HashSet<Tuple<int, int>> _usedPositions = new HashSet<Tuple<int, int>>();

        /// <summary>
        /// Constructor
        /// </summary>
        public AutoLayout()
        {
        }

        /// <summary>
        /// Add an object to be laid out.
        /// </summary>
        /// <param name="o">The object to be laid out</param>
        /// <param name="area">The area for the object
        /// (0 = normal, -1 = input_area, 1 = output_area)</param>
        public void AddNode(object o, int area)
        {
            // Each object may be added only once, because connections and placements are looked up
            // by this key.
            if (_nodeMap.ContainsKey(o))
                throw new InvalidOperationException("Node already added");

            var op = new Node()
            {
                Object = o,
                Area = area,
            };
            _nodeMap.Add(o, op);
        }

        /// <summary>
        /// Explicitly set the position of a node
        /// </summary>
        public void SetNodePosition(object o, int column, int row)
        {
            if (!_nodeMap.TryGetValue(o, out var op))
                throw new InvalidOperationException("Node not added");

            op.Column = column;
            op.Row = row;
            // Clearing AutoPlaced excludes the node from automatic placement and makes Resolve
            // take the partial path.
            op.AutoPlaced = false;
        }

        /// <summary>
        /// Add an connection between two objects
        /// </summary>
        public void AddConnection(object a, object b)
        {
            if (!_nodeMap.TryGetValue(a, out var na))
                throw new InvalidOperationException("Object A unknown");

            if (!_nodeMap.TryGetValue(b, out var nb))
                throw new InvalidOperationException("Object B unknown");

            // Output-area nodes may only receive wires and input-area nodes may only send them,
            // which keeps them at the diagram's edges.
            if (na.Area == 1)
                throw new InvalidOperationException("Area 1 nodes can't be the source of a connection");
            if (nb.Area == -1)
                throw new InvalidOperationException("Area -1 nodes can't be the target of a connection");


            // Duplicate?
            if (na.Outputs.Contains(nb))
                return;

            // Inputs and Outputs are always updated together, so each list mirrors the other.
            na.Outputs.Add(nb);
            nb.Inputs.Add(na);
        }

        /// <summary>
        /// Auto lay out all nodes in the patch.
        /// </summary>
        public void Resolve()
        {
            // Nothing to do?  (Everything was pre-placed)
            if (_nodeMap.Values.All(x => !x.AutoPlaced))
                return;

            // Partial (auto-)layout?
            if (_nodeMap.Values.Any(x => !x.AutoPlaced))
            {
                // When some nodes are pre-placed, the new nodes are fitted around the existing
                // layout instead of re-laying out the whole patch.
                PartialResolve();
                return;
            } 

            // Full resolve
            FullResolve();
        }

        void PartialResolve()
        {
            var autoNodes = _nodeMap.Values.Where(x => x.AutoPlaced);

            // Calculate column positions
            foreach (var node in autoNodes)
            {
                node.ResolveColumn();
            }

            // Set final column for output nodes to the last column
            var maxCol = _nodeMap.Values.Max(x => x.Column);
            // Output-area nodes are moved to the largest column, which includes the columns of
            // pre-placed nodes, so they line up with the existing right edge.
            foreach (var node in autoNodes.Where(x => x.Area == 1))
            {
                node.Column = maxCol;
            }

            // Claim all the positions taken by the pre-placed nodes 
            foreach (var node in _nodeMap.Values.Where(x => !x.AutoPlaced))
            {
                // Two pre-placed nodes can share a cell; the cell is claimed only once.
                if (!IsPositionClaimed(node.Column, node.Row))
                    ClaimPosition(node.Column, node.Row);
            }


            // Now do a layout based on existing layout
            foreach (var node in autoNodes.OrderBy(x => x.Column))
            {
                // Default to top row
                node.Row = node.Inputs.Count == 0 ? 0 : node.Inputs.Min(x => x.Row);

                // See if position is claimed and move downwards
                while (IsPositionClaimed(node.Column, node.Row))
                {
                    node.Row++;
                }

                // Claim position
                ClaimPosition(node.Column, node.Row);
            }
        }

        void FullResolve()
        {
            // Chains start from nodes that drive something but have no inputs. Fully disconnected
            // nodes are handled after the main loop.
            var starts = _nodeMap.Values.Where(x => x.Inputs.Count == 0 && x.Outputs.Count > 0).ToList();

            // Output-area nodes are skipped here because their column is overwritten just below.
            foreach (var node in _nodeMap.Values.Where(x => x.Area < 1))
            {
                node.ResolveColumn();
            }

            // Set right edge for output nodes
            int rightEdge=_nodeMap.Values.Max(x => x.Column)+1;
            foreach (var node in _nodeMap.Values.Where(x => x.Area == 1))
            {
                node.Column = rightEdge;
            }


            while (true)
            {
                // Pick the next node
                var next = GetNextByPriority(starts);
                if (next == null)
                    break;
                // The node is removed before placement so that GetNextByPriority never returns it
                // again.
                starts.Remove(next);

                PlaceNode(next, 0);

                // Saturate claimed positions to the right of the starting nodes
                SaturateClaimedPositions();
            }

            // Place any disconnected islands below everything else (input and
            // output nodes are placed in their own columns)
            int col = 1;
            int bottom = -1;
            foreach (var node in _nodeMap.Values.Where(x=>x.IsPlaced))
            {
                if (node.Row > bottom)
                    bottom = node.Row;
            }

            // Nodes with no wires at all. Normal ones are laid out along a new row under
            // everything placed; input and output nodes use PlaceNode in their own columns.
            foreach (var node in _nodeMap.Values.Where(x=>x.Inputs.Count==0 && x.Outputs.Count==0))
            {
                if (node.Area == 0)
                {
                    while (IsPositionClaimed(col, bottom + 1))
                        col++;
                    node.Column = col++;
                    node.Row = bottom + 1;
                    ClaimPosition(node.Column, node.Row);
                }
                else
                {
                    if (node.Area == -1)
                        node.Column = 0;
                    PlaceNode(node, 0);
                }
            }
        }

        void PlaceNode(Node node, int minRow)
        {
            // A node reached through several parents is placed only by the first one to reach it.
            if (node.IsPlaced)
                return;

            // Start at the minimum row and increment row if claimed
            node.Row = minRow;
            while (IsPositionClaimed(node.Column, node.Row))
            {
                node.Row++;
            }

            // Claim position
            ClaimPosition(node.Column, node.Row);

            // Add inputs to priority queue
            UpdatePriorityQueue(node);

            // Lay out output nodes
            var outputs = node.Outputs.OrderByDescending(x => x.Column).ToList();

            // Pick the next node
            var next = GetNextByPriority(outputs);

            while (next != null)
            {
                outputs.Remove(next);

                // Lay it out as a child
                PlaceNode(next, node.Row);

                // Saturate claimed positions to the right of the start node
                for (int j = node.Column + 1; j < next.Column; j++)
                {
                    if (!IsPositionClaimed(j, node.Row))
                        ClaimPosition(j, node.Row);
                }

                next = GetNextByPriority(outputs);
            }

            _priorityQueue.Remove(node);
        }

        /// <summary>
        /// Queues every unplaced ancestor recursively, so nodes feeding the node just placed are
        /// preferred next, which reduces wire crossings. A node can appear in the queue more than
        /// once.
        /// </summary>
        void UpdatePriorityQueue(Node node)
        {
            foreach (var n in node.Inputs)
            {
                if (n.IsPlaced)
                    continue;

                _priorityQueue.Add(n);
                UpdatePriorityQueue(n);
            }
        }

        /// <summary>
        /// Returns the earliest-queued contender if any contender is queued, otherwise the first
        /// contender in list order. Returns null for an empty list.
        /// </summary>
        Node GetNextByPriority(List<Node> contenders)
        {
            if (contenders.Count == 0)
                return null;

            foreach (var o in _priorityQueue)
            {
                if (contenders.Contains(o))
                    return o;
            }

            return contenders[0];
        }

        void ClaimPosition(int x, int y)
        {
            _usedPositions.Add(new Tuple<int, int>(x, y));
            _maxClaimedCol = Math.Max(_maxClaimedCol, x);
            _maxClaimedRow = Math.Max(_maxClaimedRow, y);
        }

        bool IsPositionClaimed(int x, int y)
        {
            return _usedPositions.Contains(new Tuple<int, int>(x, y));
        }

        void SaturateClaimedPositions()
        {
            if (_maxClaimedRow < 0 || _maxClaimedCol < 0)
                return;

            for (int x=0; x<=_maxClaimedCol; x++)
            {
                for (int y=0; y<=_maxClaimedRow; y++)
                {
                    if (!IsPositionClaimed(x, y))
                        ClaimPosition(x, y);
                }
            }
        }

        /// <summary>
        /// Reports true for nodes laid out automatically and false for nodes given a position
        /// through SetNodePosition.
        /// </summary>
        public bool WasNodePlaced(object o)
        {
            if (!_nodeMap.TryGetValue(o, out var op))
                throw new InvalidOperationException("Unknown node");
            return op.AutoPlaced;
        }

        /// <summary>
        /// Returns (-1, -1) for a node that was never resolved or placed.
        /// </summary>
        public (int x,int y) GetNodePlacement(object o)
        {
            if (!_nodeMap.TryGetValue(o, out var op))
                throw new InvalidOperationException("Unknown node");
            return (op.Column, op.Row);
        }
    }
}
