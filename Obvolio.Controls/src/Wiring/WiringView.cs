/*
 * Hosts an editable wiring diagram: normal components sit as boxes on a fixed grid, input-port and
 * output-port areas run down the left and right edges, and wires are drawn as cubic Bezier curves
 * from an output port to an input port. Callers push the model in through the Add/Remove/Update
 * methods, while user edits (new wires, rewired ends, selection changes, the add popup) go out
 * through the IWiringViewSite held in Site. OnTouch routes pointer input to hover tracking,
 * right-click or double-click selection, or HandleClick, which hit tests in a fixed priority and
 * returns a drag gesture kept in _gesture. Gestures draw their live feedback through the _predraw,
 * _postdraw and _adjustComponentBounds hooks, which OnDraw calls around its normal painting. All
 * geometry comes from BoundsOfComponent, BoundsOfPort and CoordsOfPort, which read the theme data
 * loaded in OnLoadTheme, so theme loading must happen before content is measured or drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Topten.GuiKit;

namespace Obvolio.Wiring
{
    public class WiringView : View
    {
        public WiringView()
        {
            DebugFlag = true;
            ThemeClass = "WiringView";

            Width = -1;
            Height = -1;
            // Output is cached, which is why every mutator below pairs its model change with
            // Invalidate so the cached image gets redrawn.
            RenderMode = RenderMode.Cached;
            Background = Color.White;

            // Focus is needed for OnKey to see Shift and Tab; HandleClick and
            // HandleMouseRightClick also take focus explicitly on each press.
            TakesFocus = true;
        }

        /// <summary>
        /// The site receives every selection change and every wire add, check and edit. Those paths
        /// call it without a null check, so it must be set before any selection change or pointer
        /// interaction.
        /// </summary>
        public IWiringViewSite Site
        {
            get { return _site; }
            set { _site = value; }
        }

        /// <summary>
        /// Clears _selection directly rather than through SetSelection, so the site gets no
        /// OnSelectionChanged callback for the emptied selection.
        /// </summary>
        public void ResetContent()
        {
            _components.Clear();
            _wires.Clear();
            _selection.Clear();

            Invalidate();
            UpdateContentSize();
            // Content counts changed, so blank-slate mode is recomputed after the size update; a
            // switch in mode also repositions or hides the add button.
            UpdateBlankSlateMode();
        }

        /// <summary>
        /// No duplicate check is made. Components added later are hit tested first, because the hit
        /// tests walk _components from the end, and they are drawn after earlier ones.
        /// </summary>
        public void AddComponent(Component component)
        {
            _components.Add(component);
            Invalidate();
            UpdateContentSize();
            UpdateBlankSlateMode();
        }

        public void RemoveComponent(Component component)
        {
            // The expanded reference and the selection entry are cleared before removal so no
            // drawing or hit-test path keeps using a component that is no longer in the list.
            if (_expandedComponent == component)
            {
                _expandedComponent = null;
            }

            SetSelected(component, false);
            // RemoveAll removes every occurrence, so a component added twice disappears
            // completely.
            _components.RemoveAll(x => x == component);
            Invalidate();
            UpdateContentSize();
            UpdateBlankSlateMode();
        }

        /// <summary>
        /// Call after changing a component's position, ports or name so the cached drawing and the
        /// scroll extent are refreshed.
        /// </summary>
        public void UpdateComponent(Component component)
        {
            Invalidate();
            UpdateContentSize();
        }

        public Component FindComponentByName(string name)
        {
            // Exact, case-sensitive match on DisplayName; the first match in insertion order wins,
            // and null comes back when nothing matches.
            return _components.FirstOrDefault(x => x.DisplayName == name);
        }

        public IReadOnlyList<Component> Components
        {
            get { return _components; }
        }


        public IReadOnlyList<Wire> Wires
        {
            get { return _wires; }
        }

        public void AddWire(Wire wire)
        {
            // Recording the wire here is what lets AddWireInternal select a wire that the site
            // adds synchronously from inside its OnAddWire callback.
            _lastAddedWire = wire;
            _wires.Add(wire);
            Invalidate();
            UpdateContentSize();
            UpdateBlankSlateMode();
        }

        public void RemoveWire(Wire wire)
        {
            // Drops gesture and hover references to the wire so OnDraw and the hit tests do not
            // keep drawing or highlighting a removed wire.
            if (_gestureWire == wire)
                _gestureWire = null;
            if (_mouseOverWire == wire)
                _mouseOverWire = null;
            SetSelected(wire, false);
            _wires.RemoveAll(x => x == wire);
            Invalidate();
            UpdateContentSize();
            UpdateBlankSlateMode();
        }

        public void UpdateWire(Wire wire)
        {
            // Wires that are not in this view are ignored, so no repaint or size update happens
            // for them.
            if (!_wires.Contains(wire))
                return;

            Invalidate();
            UpdateContentSize();
        }


        /// <summary>
        /// When true, every component counts as expanded and hover expansion is turned off; the
        /// field starts out true.
        /// </summary>
        public bool PortsVisible
        {
            get { return _portsVisible; }
            set
            {
                // Stops any pending hover expansion and collapses the hover-expanded component
                // before the mode flips, so no single component stays expanded when ports are
                // hidden again.
                CancelHover();
                ExpandComponent(null);
                _portsVisible = value;
                Invalidate();
            }
        }

        /// <summary>
        /// True when there are no Normal components and no wires; the input and output port areas
        /// do not count as content.
        /// </summary>
        public bool BlankSlateMode
        {
            get { return _blankSlateMode; }
        }

        /// <summary>
        /// Expanded means the component's input port list is laid out above its box and its output
        /// port list below it, which changes its full bounds, wire attachment points, port hit
        /// testing and drawing.
        /// </summary>
        public bool IsComponentExpanded(Component c)
        {
            if (PortsVisible)
                return true;

            return c == _expandedComponent;
        }

        /// <summary>
        /// Only selected components contribute to BoundsOfSelection, so a selection made up of
        /// wires alone gives an empty rectangle and nothing scrolls.
        /// </summary>
        public void EnsureSelectionVisible()
        {
            if (!BoundsOfSelection().IsEmpty)
            {
                EnsureVisible(BoundsOfSelection());
            }
        }

        /// <summary>
        /// Replaces the whole selection with one element, or clears it when e is null. Reselecting
        /// the same single element returns early with no callback, but clearing an already empty
        /// selection still raises OnSelectionChanged.
        /// </summary>
        public void SetSelection(Element e)
        {
            if (_selection.Count == 1 && _selection[0] == e)
                return;

            _selection.Clear();
            if (e != null)
            {
                _selection.Add(e);
            }
            OnSelectionChanged();
        }

        /// <summary>
        /// Adds or removes one element. Nothing happens when the element is already in the
        /// requested state, so the list never holds duplicates and the site is only notified of
        /// real changes.
        /// </summary>
        public void SetSelected(Element e, bool selected)
        {
            if (_selection.Contains(e) == selected)
                return;

            if (selected)
            {
                _selection.Add(e);
            }
            else
            {
                _selection.Remove(e);
            }
            OnSelectionChanged();
        }

        public bool IsSelected(Element e)
        {
            return _selection.Contains(e);
        }

        public IReadOnlyList<Element> Selection
        {
            get { return _selection; }
        }

        /// <summary>
        /// These bound the width of the port areas during a resize drag; MinimumPortAreaWidth is
        /// also reused as the bottom margin in UpdateContentSize and as the vertical scale in
        /// BezierForWire.
        /// </summary>
        public const double MinimumPortAreaWidth = 50;
        public const double MaximumPortAreaWidth = 300;

        /// <summary>
        /// Builds an AutoLayout graph and writes the solved grid cells back as positions. Normal
        /// components are keyed by the component object, input-area ports by the integer i+1 and
        /// output-area ports by -(i+1), so the two integer key ranges never collide and 0 is never
        /// used. With partial set, existing positions are seeded first so only unplaced items move.
        /// </summary>
        public void AutoArrange(bool partial)
        {
            var layout = new AutoLayout();
            double inputPortsWidth = 0;

            // Add all nodes
            foreach (var comp in _components)
            {
                switch (comp.Type)
                {
                    case WiringComponentType.Normal:
                        layout.AddNode(comp, 0);
                        break;

                    case WiringComponentType.InputPorts:
                        for (int i = 0; i < comp.OutputPortCount; i++)
                        {
                            layout.AddNode(i + 1, -1);
                            // The input area's Position.X holds its width, which offsets every
                            // grid column; it stays 0 when the input area has no ports.
                            inputPortsWidth = comp.Position.X;
                        }
                        break;

                    case WiringComponentType.OutputPorts:
                        for (int i = 0; i < comp.InputPortCount; i++)
                        {
                            layout.AddNode(-(i + 1), 1);
                        }
                        break;
                }
            }

            // If partially, create nodes for current spacing
            if (partial)
            {
                foreach (var comp in _components)
                {
                    switch (comp.Type)
                    {
                        case WiringComponentType.Normal:
                            // A component still at Vector.Zero counts as unplaced and is left for
                            // the layout to position.
                            if (comp.Position != Vector.Zero)
                            {
                                // Converts the stored centre back to an integer grid column and
                                // row using the same spacing and collapsed size as the placement
                                // step further down; truncation toward zero picks the cell, and
                                // the results are clamped to column 1 and row 0 at least.
                                int x = (int)((comp.Position.X - inputPortsWidth - HorizontalSpacing) / (_componentCollapsedSize.Width + HorizontalSpacing));
                                int y = (int)((comp.Position.Y - VerticalSpacing) / (_componentCollapsedSize.Height + VerticalSpacing));

                                layout.SetNodePosition(comp, Math.Max(x, 1), Math.Max(y, 0));
                            }
                            break;

                        case WiringComponentType.InputPorts:
                            for (int i = 0; i < comp.OutputPortCount; i++)
                            {
                                double offset = comp.GetOffsetOfPort(i);
                                // An offset of 0 counts as an unplaced port, so only ports that
                                // already have a vertical position are pinned.
                                if (offset != 0)
                                {
                                    // Same row formula as for components. With the default spacing
                                    // 100 and height 50, an offset of 275 gives (275 - 100) / 150
                                    // = 1.16, so row 1.
                                    int y = (int)((offset - VerticalSpacing) / (_componentCollapsedSize.Height + VerticalSpacing));
                                    layout.SetNodePosition(i + 1, 0, Math.Max(y, 0));
                                }
                            }
                            break;

                        case WiringComponentType.OutputPorts:
                            for (int i = 0; i < comp.InputPortCount; i++)
                            {
                                double offset = comp.GetOffsetOfPort(i);
                                if (offset != 0)
                                {
                                    int y = (int)((offset - VerticalSpacing) / (_componentCollapsedSize.Height + VerticalSpacing));
                                    layout.SetNodePosition(-(i + 1), 0, Math.Max(y, 0));
                                }
                            }
                            break;

                    }
                }
            }

            // Create dependancies
            foreach (var wire in _wires)
            {
                // Only wires with both ends attached become layout edges; environment ends are
                // mapped onto their integer port keys.
                if (wire.SourceComponent != null && wire.TargetComponent != null)
                {
                    var source = (object)wire.SourceComponent;
                    if (wire.SourceComponent.Type == WiringComponentType.InputPorts)
                    {
                        int index = wire.SourceComponent.IndexOfOutputPort(wire.SourcePort, wire.Kind);
                        // A port name that no longer resolves on the input area gives -1, and the
                        // whole wire is left out of the layout.
                        if (index < 0)
                            continue;
                        source = index + 1;
                    }

                    var target = (object)wire.TargetComponent;
                    if (wire.TargetComponent.Type == WiringComponentType.OutputPorts)
                    {
                        int index = wire.TargetComponent.IndexOfInputPort(wire.TargetPort, wire.Kind);
                        // Same for the output area: an unresolved target port leaves the wire out.
                        if (index < 0)
                            continue;
                        target = -(index + 1);
                    }

                    layout.AddConnection(source, target);
                }
            }

            // Resolve
            layout.Resolve();

            // Update component new positions
            foreach (var comp in _components)
            {
                switch (comp.Type)
                {
                    case WiringComponentType.Normal:
                        // Only nodes the layout actually placed get new positions; everything else
                        // keeps its current coordinates.
                        if (layout.WasNodePlaced(comp))
                        {
                            var pos = layout.GetNodePlacement(comp);
                            // Inverts the grid: each column is one component width plus
                            // HorizontalSpacing wide, starting after the input area. With defaults
                            // (spacing 150 and 100, size 150 by 50) and an input area of 100, cell
                            // (1, 0) gets its centre at X = 100 + 150 + 0 + 75 = 325 and Y = 100 +
                            // 0 + 25 = 125, so the box's left edge sits one horizontal gap to the
                            // right of the input area.
                            comp.Position = new Vector(
                                inputPortsWidth + (HorizontalSpacing) * pos.x + _componentCollapsedSize.Width * (pos.x - 1) + _componentCollapsedSize.Width / 2,
                                (VerticalSpacing) + (VerticalSpacing + _componentCollapsedSize.Height) * pos.y + _componentCollapsedSize.Height / 2);
                        }
                        break;

                    case WiringComponentType.InputPorts:
                        for (int i = 0; i < comp.OutputPortCount; i++)
                        {
                            if (layout.WasNodePlaced(i + 1))
                            {
                                var pos = layout.GetNodePlacement(i + 1);
                                // Port offsets use the same row formula as component centres, so
                                // an environment port lines up vertically with the components in
                                // the same row.
                                comp.SetOffsetOfPort(i, (VerticalSpacing) + (VerticalSpacing + _componentCollapsedSize.Height) * pos.y + _componentCollapsedSize.Height / 2);
                            }
                        }
                        break;

                    case WiringComponentType.OutputPorts:
                        for (int i = 0; i < comp.InputPortCount; i++)
                        {
                            if (layout.WasNodePlaced(-(i + 1)))
                            {
                                var pos = layout.GetNodePlacement(-(i + 1));
                                comp.SetOffsetOfPort(i, (VerticalSpacing) + (VerticalSpacing + _componentCollapsedSize.Height) * pos.y + _componentCollapsedSize.Height / 2);
                            }
                        }
                        break;
                }
            }

            // Reset all wire insets
            if (!partial)
            {
                foreach (var wire in _wires)
                {
                    wire.StartCurveInset = 10;
                    wire.EndCurveInset = 10;
                }
            }

            UpdateContentSize();
            Invalidate();
        }

        /// <summary>
        /// Acts only on a change of mode, so the add button rectangle set by HandleMouseMove is not
        /// overwritten on every content change.
        /// </summary>
        void UpdateBlankSlateMode()
        {
            bool blankSlateMode = _components.Count(x => x.Type == WiringComponentType.Normal) == 0 && _wires.Count == 0;
            if (_blankSlateMode != blankSlateMode)
            {
                _blankSlateMode = blankSlateMode;
                Invalidate();

                UpdateBlankSlateLayout();
            }
        }

        void UpdateBlankSlateLayout()
        {
            if (_blankSlateMode)
            {
                // In blank-slate mode the add button is one collapsed component in size, centred
                // horizontally in the visible area and 100 units from the top; outside that mode
                // it is cleared here and HandleMouseMove later fills it from the grid cell under
                // the pointer.
                _addButtonRect = new Rectangle(VisibleBounds.Width / 2 - _componentCollapsedSize.Width / 2, 100, _componentCollapsedSize.Width, _componentCollapsedSize.Height);
            } 
            else
            {
                _addButtonRect = null;
            }
        }

        /// <summary>
        /// Builds a PortSpec and compares it with _mouseOverPort, which holds the port under the
        /// pointer or the current drop target of a wire drag.
        /// </summary>
        private bool IsPortHot(Component component, int portIndex, bool inputPort)
        {
            var spec = new PortSpec { Component = component, PortIndex = portIndex, InputPort = inputPort };
            return _mouseOverPort == spec;
        }

        /// <summary>
        /// Start and End are the real port attachment points; Curve runs between the inset points,
        /// and straight segments join them whenever an inset moves the curve away from a port.
        /// </summary>
        struct WireShape
        {
            public Vector Start;
            public Bezier Curve;
            public Vector End;

            public Vector PointAt(double t)
            {
                return Curve.PointAt(t);
            }

            public Rectangle Bounds
            {
                get
                {
                    // The union of the end-to-end box and the curve's bounding box is inflated by
                    // 10 on each side so the stroke and the arrowhead, which reaches 8 units from
                    // the curve midpoint, stay inside it for culling.
                    return Rectangle.Union(new Rectangle(Start, (End - Start).ToSize()), Curve.AABB).Inflate(10, 10);
                }
            }
        }

        void DrawWire(SkiaSharp.SKCanvas canvas, WireShape s, Color color)
        {
            // Wires entirely outside the visible area are skipped, which matters for large
            // diagrams because OnDraw visits every wire.
            if (!VisibleBounds.IntersectsWith(s.Bounds))
                return;

            using (var path = new SkiaSharp.SKPath())
            using (var paint = new SkiaSharp.SKPaint() { Color = color.ToSK(), IsStroke = true, StrokeWidth = 2, IsAntialias = true })
            {
                path.MoveTo(s.Start.ToSK());
                // The straight lead-in is only added when the start inset has moved the curve away
                // from the port; the lead-out at the end works the same way.
                if (s.Start != s.Curve.Start)
                    path.LineTo(s.Curve.Start.ToSK());
                path.CubicTo(s.Curve.ControlPoint1.ToSK(), s.Curve.ControlPoint2.ToSK(), s.Curve.End.ToSK());
                if (s.End != s.Curve.End)
                    path.LineTo(s.End.ToSK());
                canvas.DrawPath(path, paint);
            }

            var pt = s.PointAt(0.5);
            // The direction at the midpoint is estimated from the points at t = 0.49 and 0.51 and
            // then normalised; the tip is placed 8 units ahead of the midpoint along it.
            var t = (s.PointAt(0.51) - s.PointAt(0.49)).Normalized;
            var t1 = pt + t * 8;

            using (var path = new SkiaSharp.SKPath())
            using (var paint = new SkiaSharp.SKPaint() { Color = color.ToSK(), IsStroke = false, StrokeWidth = 2, IsAntialias = true })
            {
                path.MoveTo(t1.ToSK());
                // Rotating the tip by plus and minus 120 degrees about the midpoint gives an
                // equilateral triangle centred on the curve, pointing from the source end toward
                // the target end.
                path.LineTo(Vector.Rotate(t1, pt, 2*Math.PI/3).ToSK());
                path.LineTo(Vector.Rotate(t1, pt, -2 * Math.PI / 3).ToSK());
                path.Close();
                canvas.DrawPath(path, paint);
            }
        }

        /// <summary>
        /// Draws each handle twice, a fill and then a 2-unit outline. Endpoint handles have radius
        /// 5 and adjustment handles radius 3, and an adjustment handle is only drawn when its inset
        /// moves the curve away from the port; the radius 5 matches the mouse hit size in
        /// HitTestWireHandle.
        /// </summary>
        void DrawWireHandles(SkiaSharp.SKCanvas canvas, WireShape s)
        {
            using (var paint = new SkiaSharp.SKPaint() { Color = _themeDataWires.HandleFillColor.ToSK(), IsStroke = false, IsAntialias = true })
            {
                if (s.Start != s.Curve.Start)
                    canvas.DrawCircle((float)s.Curve.Start.X, (float)s.Curve.Start.Y, 3, paint);
                if (s.End != s.Curve.End)
                    canvas.DrawCircle((float)s.Curve.End.X, (float)s.Curve.End.Y, 3, paint);
                canvas.DrawCircle((float)s.Start.X, (float)s.Start.Y, 5, paint);
                canvas.DrawCircle((float)s.End.X, (float)s.End.Y, 5, paint);
            }

            using (var paint = new SkiaSharp.SKPaint() { Color = _themeDataWires.Colors.Resolve(ControlState.MouseOver).ToSK(), IsStroke = true, StrokeWidth = 2, IsAntialias = true })
            {
                if (s.Start != s.Curve.Start)
                    canvas.DrawCircle((float)s.Curve.Start.X, (float)s.Curve.Start.Y, 3, paint);
                if (s.End != s.Curve.End)
                    canvas.DrawCircle((float)s.Curve.End.X, (float)s.Curve.End.Y, 3, paint);
                canvas.DrawCircle((float)s.Start.X, (float)s.Start.Y, 5, paint);
                canvas.DrawCircle((float)s.End.X, (float)s.End.Y, 5, paint);
            }
        }

        /// <summary>
        /// Returns the rightmost edge of everything except the output area, plus one
        /// HorizontalSpacing; the input area counts with its width because its bounds start at 0.
        /// BoundsOfComponent uses this so the output area is never placed over components.
        /// </summary>
        private double CalculateMinimumXPosOfOutputPorts()
        {
            double maxRight = 0;
            foreach (var comp in _components.Where(x => x.Type != WiringComponentType.OutputPorts))
            {
                maxRight = Math.Max(maxRight, BoundsOfComponent(comp).Right + HorizontalSpacing);
            }
            return maxRight;
        }

        /// <summary>
        /// Computes the scrollable extent. It returns early until OnLoadTheme has run, because port
        /// heights come from the theme; OnLoadTheme calls it again once the theme is available.
        /// </summary>
        void UpdateContentSize()
        {
            if (_themeData == null)
                return;

            Size sz = Size.Empty;
            double outputPortsAreaWidth = 0;

            foreach (var comp in _components)
            {
                switch (comp.Type)
                {
                    case WiringComponentType.InputPorts:
                        for (int i=0; i<comp.OutputPortCount; i++)
                            sz.Height = Math.Max(sz.Height, comp.GetOffsetOfPort(i) + _themeDataEnvPortsInput.PortHeight / 2);
                        sz.Width = Math.Max(sz.Width, comp.Position.X);
                        break;

                    case WiringComponentType.OutputPorts:
                        for (int i=0; i<comp.InputPortCount; i++)
                            sz.Height = Math.Max(sz.Height, comp.GetOffsetOfPort(i) + _themeDataEnvPortsOutput.PortHeight / 2);
                        outputPortsAreaWidth = Math.Max(outputPortsAreaWidth, comp.Position.X);
                        break;

                    case WiringComponentType.Normal:
                        var bounds = BoundsOfComponent(comp);
                        sz.Width = Math.Max(sz.Width, bounds.Right);
                        // The output port list height is added for every Normal component whether
                        // or not it is expanded, so hover expansion does not have to change the
                        // extent.
                        sz.Height = Math.Max(sz.Height, bounds.Bottom + _themeDataComponentPortsOutput.Padding.Height + comp.OutputPortCount * _themeDataComponentPortsOutput.PortHeight);
                        break;
                }
            }
            // The output area's width and one gap are added to the right. For example, a component
            // right edge at 475 and an output area 200 wide give 475 + 200 + 150 = 825. A margin
            // of 50 is then added at the bottom.
            sz.Width += outputPortsAreaWidth + HorizontalSpacing;
            sz.Height += MinimumPortAreaWidth;

            // Probe virtualizing views to ensure don't shrink make and mouse moves/click don't screw up
            if (_gesture != null)
            {
                sz.Width = Math.Max(sz.Width, base.ContentSize.Width);
                sz.Height = Math.Max(sz.Height, base.ContentSize.Height);
            }

            base.ContentSize = sz;
        }

        /// <summary>
        /// The input area is a strip from x = 0 whose width is its Position.X, and it always spans
        /// the visible vertical range, so it stays pinned while scrolling vertically. The output
        /// area is pinned to the right edge of the view but pushed further right when components
        /// reach past it. A Normal component is a collapsed-size box centred on its Position,
        /// optionally stretched to cover its port lists.
        /// </summary>
        Rectangle BoundsOfComponent(Component component, bool includingPorts = false)
        {
            switch (component.Type)
            {
                case WiringComponentType.InputPorts:
                {
                    return new Rectangle(0, VisibleBounds.Top, component.Position.X, VisibleBounds.Height);
                }

                case WiringComponentType.OutputPorts:
                {
                    // Example: a visible width of 1000, an area 200 wide and components reaching x
                    // = 900 give a left edge of max(800, 900 + 150) = 1050.
                    double outputPortsRight1 = VisibleBounds.Width - component.Position.X;
                    var outputPortsRight2 = CalculateMinimumXPosOfOutputPorts();

                    return new Topten.GuiKit.Rectangle(Math.Max(outputPortsRight1, outputPortsRight2), VisibleBounds.Top, component.Position.X, VisibleBounds.Height);
                }

                case WiringComponentType.Normal:
                {
                    var bounds = new Rectangle(component.Position - _componentCollapsedSize / 2, _componentCollapsedSize);

                    if (includingPorts)
                    {
                        // Both list heights are zero for a collapsed component, so includingPorts
                        // only changes the rectangle of an expanded one.
                        double inputPortsHeight = IsComponentExpanded(component) ? component.InputPortCount * _themeDataComponentPortsInput.PortHeight + _themeDataComponentPortsInput.Padding.Height : 0;
                        double outputPortsHeight = IsComponentExpanded(component) ? component.OutputPortCount * _themeDataComponentPortsOutput.PortHeight + _themeDataComponentPortsOutput.Padding.Height : 0;
                        bounds.Top -= inputPortsHeight;
                        bounds.Bottom += inputPortsHeight + outputPortsHeight;
                    }

                    return bounds;
                }

                default:
                    // Only the three known component types have geometry; any other type throws
                    // here and in CoordsOfPort and OnDraw.
                    throw new InvalidOperationException();
            }
        }


        /// <summary>
        /// Returns the hit rectangle of a single port, or Rectangle.Empty for a collapsed Normal
        /// component or an out-of-range index; the environment branches do not check the index.
        /// </summary>
        Rectangle BoundsOfPort(Component component, bool inputPort, int portIndex)
        {
            var bounds = BoundsOfComponent(component);

            switch (component.Type)
            {
                case WiringComponentType.Normal:
                    if (inputPort && IsComponentExpanded(component) && portIndex >= 0 && portIndex < component.InputPortCount)
                    {
                        // Input ports stack upward from the box with index 0 farthest away. With 3
                        // ports of height 20, bottom padding 4 and a box top of 200, port 0 starts
                        // at 200 - 4 - 60 = 136 and port 2 at 176, directly above the padding.
                        bounds.Top -= _themeDataComponentPortsInput.Padding.Bottom + (component.InputPortCount - portIndex) * _themeDataComponentPortsInput.PortHeight;
                        bounds.Height = _themeDataComponentPortsInput.PortHeight;
                        return bounds;
                    }
                    else if (!inputPort && IsComponentExpanded(component) && portIndex >= 0 && portIndex < component.OutputPortCount)
                    {
                        // Output ports stack downward from the box bottom with index 0 nearest the
                        // box.
                        bounds.Top = bounds.Bottom + _themeDataComponentPortsOutput.Padding.Top + portIndex * _themeDataComponentPortsOutput.PortHeight;
                        bounds.Height = _themeDataComponentPortsOutput.PortHeight;
                        return bounds;
                    }
                    break;

                case WiringComponentType.InputPorts:
                    // The 10-unit strip on the outer edge of the input area is left out here
                    // because HitTestMovePort uses it as the grab strip for moving the port; the
                    // output area gives up its outer 10 units the same way.
                    bounds.Left += 10;
                    bounds.Width -= 10;
                    bounds.Top = component.GetOffsetOfPort(portIndex) - _themeDataEnvPortsInput.PortHeight / 2;
                    bounds.Height = _themeDataEnvPortsInput.PortHeight;
                    return bounds;

                case WiringComponentType.OutputPorts:
                    bounds.Width -= 10;
                    bounds.Top = component.GetOffsetOfPort(portIndex) - _themeDataEnvPortsOutput.PortHeight / 2;
                    bounds.Height = _themeDataEnvPortsOutput.PortHeight;
                    return bounds;
            }

            return Rectangle.Empty;
        }

        /// <summary>
        /// A null port gives null, which lets ShapeForWireBeingDragged fall back to the free
        /// pointer position for the dragged end.
        /// </summary>
        Vector? CoordsOfPort(PortSpec port)
        {
            if (port == null)
                return null;

            return CoordsOfPort(port.Component, port.InputPort, port.PortIndex);
        }

        /// <summary>
        /// Returns where a wire attaches to a port, or null when it cannot. The input area only has
        /// output ports, attached on its right edge, and the output area only has input ports,
        /// attached on its left edge. A negative index, meaning a port name that did not resolve,
        /// gives null.
        /// </summary>
        Vector? CoordsOfPort(Component component, bool input, int index)
        {
            if (component == null)
                return null;

            var bounds = BoundsOfComponent(component);
            switch (component.Type)
            {
                case WiringComponentType.InputPorts:
                {
                        if (!input && index >= 0)
                        {
                            return new Vector(bounds.Right, component.GetOffsetOfPort(index));
                        }
                        break;
                }

                case WiringComponentType.OutputPorts:
                {
                        if (input && index >= 0)
                        {
                            return new Vector(bounds.Left, component.GetOffsetOfPort(index));
                        }
                        break;
                }

                case WiringComponentType.Normal:
                {
                    if (input)
                    {
                        if (!IsComponentExpanded(component))
                        {
                            // A collapsed component takes all its wires at the middle of its left
                            // or right side; the index is not checked in this case, so every wire
                            // converges on one point.
                            return new Vector(bounds.Left, bounds.Center.Y);
                        }
                        else
                        {
                            var portsTheme = _themeDataComponentPortsInput;
                            if (index >= 0)
                            {
                                // Expanded input ports attach WireIntrude units inside the box's
                                // left edge, halfway down the port's row, using the same stacking
                                // formula as BoundsOfPort.
                                return new Vector(
                                    bounds.Left + portsTheme.WireIntrude,
                                    bounds.Top - portsTheme.Padding.Bottom - (component.InputPortCount - index) * portsTheme.PortHeight + portsTheme.PortHeight / 2);
                            }
                        }
                    }
                    else
                    {
                        if (!IsComponentExpanded(component))
                        {
                            return new Vector(bounds.Right, bounds.Center.Y);
                        }
                        else
                        {
                            var portsTheme = _themeDataComponentPortsOutput;
                            if (index >= 0)
                            {
                                // Expanded output ports attach WireIntrude units inside the right
                                // edge, halfway down the row below the box.
                                return new Vector(
                                    bounds.Right - portsTheme.WireIntrude,
                                    bounds.Bottom + portsTheme.Padding.Top + index * portsTheme.PortHeight + portsTheme.PortHeight / 2);
                            }
                        }
                    }
                    break;
                }

                default:
                    throw new InvalidOperationException();
            }

            return null;
        }

        Vector? CoordsOfPort(Component component, string portKind, string portName, bool input)
        {
            if (component == null)
                return null;

            // Ports are resolved by name and kind; an unknown name gives -1, which the index-based
            // overload turns into null for expanded and environment ports.
            var index = input ? component.IndexOfInputPort(portName, portKind) : component.IndexOfOutputPort(portName, portKind);
            return CoordsOfPort(component, input, index);
        }

        /// <summary>
        /// Returns null when either end cannot be resolved, which is how wires to missing
        /// components or ports are skipped in drawing and hit testing. The curve starts
        /// StartCurveInset to the right of the source and ends EndCurveInset to the left of the
        /// target.
        /// </summary>
        WireShape? ShapeForWire(Wire wire)
        {
            Vector start, end;
            if (!CoordsOfWire(wire, out start, out end))
                return null;

            return new WireShape
            {
                Start = start,
                Curve = BezierForWire(start + new Vector(wire.StartCurveInset, 0), end - new Vector(wire.EndCurveInset, 0)),
                End = end,
            };
        }

        WireShape ShapeForWire(Vector start, Vector end, double startInset, double endInset)
        {
            return new WireShape
            {
                Start = start,
                Curve = BezierForWire(start + new Vector(startInset, 0), end - new Vector(endInset, 0)),
                End = end,
            };
        }

        /// <summary>
        /// fromPort must resolve, since .Value throws on null. When the drag starts from an input
        /// port, the ends are swapped so the curve still runs output to input and the arrowhead
        /// points at the input; the insets are passed through unchanged.
        /// </summary>
        WireShape ShapeForWireBeingDragged(PortSpec fromPort, PortSpec toPort, Vector toPoint, double startInset, double endInset)
        {
            var start = CoordsOfPort(fromPort).Value;
            var end = toPort != null ? CoordsOfPort(toPort).Value : toPoint;

            if (fromPort.InputPort)
                return ShapeForWire(end, start, startInset, endInset);
            else
                return ShapeForWire(start, end, startInset, endInset);
        }

        /// <summary>
        /// Picks the horizontal control-point offset dx as 1.5 times the horizontal span, at least
        /// 100. For a forward wire where that exceeds half the span, dx becomes half the span
        /// scaled by 1 to 1.5 depending on the vertical gap, up to 50. Example: from (0, 0) to
        /// (300, 20), dx starts at 450, yf = 1 + 0.5 * 20 / 50 = 1.2 and dx = 180, giving control
        /// points (180, 0) and (120, 20).
        /// </summary>
        Bezier BezierForWire(Vector start, Vector end)
        {
            double dx = Math.Abs(start.X - end.X) * 1.5;
            if (dx < 100)
                dx = 100;

            if (end.X > start.X && dx > (end.X - start.X)/2)
            {
                double yf = 1 + 0.5 * Math.Min(Math.Abs(start.Y - end.Y), MinimumPortAreaWidth) / MinimumPortAreaWidth;
                dx = (end.X - start.X) / 2 * yf;
            }

            var points = new Vector[]
            {
                start,
                start + new Vector(dx,0),
                end - new Vector(dx, 0),
                end
            };

            // Backward wire, whose target lies left of its source. The control points are pushed
            // further outward by a quarter of the backward span and moved vertically so the curve
            // loops around instead of folding over itself.
            if (points[3].X < points[0].X)
            {
                // X circle around
                double xd = (points[0].X - points[3].X) * 0.25;
                points[1].X += xd;
                points[2].X -= xd;

                // Y breathing space
                double vd = points[3].Y - points[0].Y;
                double avd = Math.Abs(vd);
                if (avd < 50)
                {
                    // The vertical bulge grows when the ends are nearly level, up to three times
                    // at equal heights. Example: from (400, 0) to (100, 10), xd = 75, avd = 10
                    // gives xd = 75 * 2.6 = 195, so the control points move to (925, 195) and
                    // (-425, -185).
                    xd *= 1 + (1.0 * (50 - avd) / 50) * 2;
                }

                if (vd > 0)
                {
                    points[1].Y += xd;
                    points[2].Y -= xd;
                }
                else
                {
                    points[1].Y -= xd;
                    points[2].Y += xd;
                }
            }

            return new Bezier(points);
        }

        /// <summary>
        /// Both outs are zero when it fails; it succeeds only if both components exist and both
        /// named ports resolve to coordinates.
        /// </summary>
        bool CoordsOfWire(Wire wire, out Vector start, out Vector end)
        {
            start = Vector.Zero;
            end = Vector.Zero;

            var w = wire;
            var source = w.SourceComponent;
            var target = w.TargetComponent;
            if (source == null || target == null)
                return false;

            var s = CoordsOfPort(source, w.Kind, w.SourcePort, false);
            var t = CoordsOfPort(target, w.Kind, w.TargetPort, true);
            if (!s.HasValue || !t.HasValue)
                return false;

            start = s.Value;
            end = t.Value;
            return true;
        }

        /// <summary>
        /// Walks from the last component to the first so the most recently added one wins where
        /// boxes overlap. By default only Normal components count, and an expanded component's port
        /// lists count as part of it.
        /// </summary>
        Component HitTestComponent(Vector pt, bool onlyNormalComponents = true, bool includingPorts = true)
        {
            for (int i = _components.Count - 1; i >= 0; i--)
            {
                if (_components[i].Type != WiringComponentType.Normal && onlyNormalComponents)
                    continue;
                if (BoundsOfComponent(_components[i], includingPorts).Contains(pt))
                    return _components[i];
            }
            return null;
        }

        Wire HitTestWire(Vector pt)
        {
            // An 8-unit tolerance applies to the straight lead-in, the curve and the straight
            // lead-out; wires are tried newest first and unresolvable ones are skipped.
            const int HandleSize = 8;

            // Iterate all wires
            for (int i = _wires.Count - 1; i >= 0; i--)
            {
                var w = _wires[i];

                // Get the coords of the wire
                var coords = ShapeForWire(w);
                if (coords == null)
                    continue;

                if (Line.DistancePointToSegment(coords.Value.Start, coords.Value.Curve.Start, pt) < HandleSize)
                    return w;

                if (coords.Value.Curve.HitTest(pt, HandleSize))
                    return w;

                if (Line.DistancePointToSegment(coords.Value.Curve.End, coords.Value.End, pt) < HandleSize)
                    return w;
            }

            return null;
        }

        /// <summary>
        /// Only selected wires have handles. The hit radius is 5 for a mouse and 20 for touch, and
        /// for touch the endpoint handles are checked 10 units further outward (left of the start,
        /// right of the end). Endpoint handles are tested before adjustment handles. All outs are
        /// false when nothing is hit.
        /// </summary>
        Wire HitTestWireHandle(Vector pt, PointerKind pk, out bool isStart, out bool isAdjustmentHandle)
        {
            int handleSize = pk == PointerKind.Mouse ? 5 : 20;
            int inset = pk == PointerKind.Mouse ? 0 : 10;

            // Iterate selected wires
            foreach (var w in _selection.OfType<Wire>())
            {
                // Get the coords of the wire
                Vector start, end;
                if (!CoordsOfWire(w, out start, out end))
                    continue;

                if ((start - new Vector(inset, 0) - pt).Magnitude < handleSize)
                {
                    isStart = true;
                    isAdjustmentHandle = false;
                    return w;
                }
                if ((end + new Vector(inset, 0) - pt).Magnitude < handleSize)
                {
                    isStart = false;
                    isAdjustmentHandle = false;
                    return w;
                }

                // Adjustment handles
                start += new Vector(w.StartCurveInset, 0);
                if ((start - pt).Magnitude < handleSize)
                {
                    isStart = true;
                    isAdjustmentHandle = true;
                    return w;
                }
                end -= new Vector(w.EndCurveInset, 0);
                if ((end - pt).Magnitude < handleSize)
                {
                    isStart = false;
                    isAdjustmentHandle = true;
                    return w;
                }
            }

            isStart = false;
            isAdjustmentHandle = false;
            return null;
        }

        /// <summary>
        /// Input ports are tested when the component is expanded or is the output area, whose ports
        /// are all inputs; output ports are tested when it is expanded or is the input area. Inputs
        /// are tried first.
        /// </summary>
        PortSpec HitTestComponentPorts(Component c, Vector pt)
        {
            if (IsComponentExpanded(c) || c.Type == WiringComponentType.OutputPorts)
            {
                for (int i = 0; i < c.InputPortCount; i++)
                {
                    var inputBounds = BoundsOfPort(c, true, i);
                    if (inputBounds.Contains(pt))
                    {
                        return new PortSpec
                        {
                            Component = c,
                            InputPort = true,
                            PortIndex = i,
                        };
                    }
                }
            }

            if (IsComponentExpanded(c) || c.Type == WiringComponentType.InputPorts)
            {
                for (int i = 0; i < c.OutputPortCount; i++)
                {
                    if (BoundsOfPort(c, false, i).Contains(pt))
                    {
                        return new PortSpec
                        {
                            Component = c,
                            InputPort = false,
                            PortIndex = i,
                        };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Topmost component first, matching HitTestComponent, so overlapping port lists resolve to
        /// the component added last.
        /// </summary>
        PortSpec HitTestPorts(Vector pt)
        {
            // Iterate over all components looking for a port
            for (int i = _components.Count - 1; i >= 0; i--)
            {
                var comp = _components[i];

                var port = HitTestComponentPorts(comp, pt);
                if (port != null)
                    return port;
            }

            // Not found
            return null;
        }

        /// <summary>
        /// Finds the port a dragged wire end would connect to. The exact port under the pointer is
        /// accepted if it is on another component, of the opposite direction and the same kind, and
        /// the site allows the wire. Otherwise, for any component under the pointer, the first port
        /// of the right direction and kind that the site accepts is returned.
        /// </summary>
        PortSpec HitTestDropPort(PortSpec sourcePort, Vector pt)
        {
            // Hit test ports
            var port = HitTestPorts(pt);
            if (port != null)
            {
                // Can't drop on same component
                if (port.Component == sourcePort.Component)
                    return null;

                // Drop must be to opposite kind
                if (port.InputPort == sourcePort.InputPort)
                    return null;

                // Types must match
                if (port.Kind != sourcePort.Kind)
                    return null;

                if (CanAddWireInternal(sourcePort, port))
                    return port;
            }

            // Look for components
            var comp = HitTestComponent(pt, false, true);
            if (comp != null)
            {
                if (sourcePort.InputPort)
                {
                    // Look for any port of the right kind that would be valid
                    for (int i = 0; i < comp.OutputPortCount; i++)
                    {
                        if (comp.OutputPortKind(i) == sourcePort.Kind)
                        {
                            var tempPort = new PortSpec { Component = comp, PortIndex = i, InputPort = false };
                            if (CanAddWireInternal(sourcePort, tempPort))
                                return tempPort;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < comp.InputPortCount; i++)
                    {
                        if (comp.InputPortKind(i) == sourcePort.Kind)
                        {
                            var tempPort = new PortSpec { Component = comp, PortIndex = i, InputPort = true };
                            if (CanAddWireInternal(sourcePort, tempPort))
                                return tempPort;
                        }
                    }
                }
            }

            // Nope
            return null;
        }

        /// <summary>
        /// Finds the grab strip used to move an environment port up or down: the outer strip of the
        /// area, 10 units wide for a mouse or 40 for touch, limited to the row of one port. Normal
        /// components are skipped.
        /// </summary>
        PortSpec HitTestMovePort(Vector pt, PointerKind pointerKind)
        {
            for (int i = _components.Count - 1; i >= 0; i--)
            {
                var comp = _components[i];
                switch (comp.Type)
                {
                    case WiringComponentType.Normal:
                        break;


                    case WiringComponentType.InputPorts:
                    {
                        var portBounds = BoundsOfComponent(comp);
                        // Keeping the strip's left edge at 0 puts it on the outer edge of the
                        // input area, where BoundsOfPort leaves out 10 units.
                        portBounds.Width = pointerKind == PointerKind.Mouse ? 10 : 40;
                        if (portBounds.Contains(pt))
                        {
                            var theme = _themeDataEnvPortsInput;
                            for (int j = 0; j < comp.OutputPortCount; j++)
                            {
                                portBounds.Top = comp.GetOffsetOfPort(j) - theme.PortHeight / 2;
                                portBounds.Height = theme.PortHeight;
                                if (portBounds.Contains(pt))
                                {
                                    return new PortSpec
                                    {
                                        Component = comp,
                                        InputPort = false,
                                        PortIndex = j
                                    };
                                }
                            }
                        }
                        break;

                    }

                    case WiringComponentType.OutputPorts:
                    {
                        var portBounds = BoundsOfComponent(comp);
                        // The output area's strip is measured back from its right edge, its outer
                        // side.
                        portBounds.Left = portBounds.Right - (pointerKind == PointerKind.Mouse ? 10 : 40);
                        portBounds.Width = pointerKind == PointerKind.Mouse ? 10 : 40;
                        if (portBounds.Contains(pt))
                        {
                            var theme = _themeDataEnvPortsOutput;
                            for (int j = 0; j < comp.InputPortCount; j++)
                            {
                                portBounds.Top = comp.GetOffsetOfPort(j) - theme.PortHeight / 2;
                                portBounds.Height = theme.PortHeight;
                                if (portBounds.Contains(pt))
                                {
                                    return new PortSpec
                                    {
                                        Component = comp,
                                        InputPort = true,
                                        PortIndex = j
                                    };
                                }
                            }
                        }
                        break;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reports an environment area whose inner edge lies within 5 units of the pointer
        /// horizontally: the right edge of the input area or the left edge of the output area. This
        /// walks the list first to last.
        /// </summary>
        Component HitTestResizeComponent(Vector pt)
        {
            foreach (var comp in _components)
            {
                switch (comp.Type)
                {
                    case WiringComponentType.InputPorts:
                        if (Math.Abs(BoundsOfComponent(comp).Right - pt.X) < 5)
                            return comp;
                        break;

                    case WiringComponentType.OutputPorts:
                        if (Math.Abs(BoundsOfComponent(comp).Left - pt.X) < 5)
                            return comp;
                        break;


                }
            }
            return null;
        }


        /// <summary>
        /// At most one component is hover-expanded at a time; null collapses it. Nothing is
        /// repainted when the value does not change.
        /// </summary>
        void ExpandComponent(Component component)
        {
            if (_expandedComponent == component)
                return;

            _expandedComponent = component;
            Invalidate();
        }

        /// <summary>
        /// Returns the width of the first input area, or 0 when there is none; drag clamping and
        /// add-button placement measure their grid from this.
        /// </summary>
        double CalculateInputPortsAreaWidth()
        {
            foreach (var comp in _components)
            {
                if (comp.Type == WiringComponentType.InputPorts)
                {
                    return comp.Position.X;
                }
            }

            return 0;
        }

        /// <summary>
        /// Builds the PortSpec for one end of a wire: the source is always an output port and the
        /// target an input port. The index is -1 when the name no longer resolves. The component on
        /// the requested end must not be null.
        /// </summary>
        PortSpec PortSpecFromWire(Wire wire, bool source)
        {
            if (source)
            {
                return new PortSpec
                {
                    Component = wire.SourceComponent,
                    InputPort = false,
                    PortIndex = wire.SourceComponent.IndexOfOutputPort(wire.SourcePort, wire.Kind)
                };
            }
            else
            {
                return new PortSpec
                {
                    Component = wire.TargetComponent,
                    InputPort = true,
                    PortIndex = wire.TargetComponent.IndexOfInputPort(wire.TargetPort, wire.Kind)
                };
            }
        }

        /// <summary>
        /// Unions the full bounds, port lists included, of the selected components; wires in the
        /// selection are ignored.
        /// </summary>
        Rectangle BoundsOfSelection()
        {
            var rect = Rectangle.Empty;
            foreach (var c in _selection.OfType<Component>())
            {
                var b = BoundsOfComponent(c, true);
                if (rect.IsEmpty)
                    rect = b;
                else
                    rect = Rectangle.Union(rect, b);
            }
            return rect;
        }

        /// <summary>
        /// Does nothing while ports are permanently visible. Otherwise it collapses the current
        /// expansion when the hover hit differs from it, then restarts a half-second timer;
        /// expansion therefore needs the pointer to rest. The timer is created once and reused.
        /// </summary>
        void DetectHover(Vector pt)
        {
            if (PortsVisible)
                return;

            var hover = HitTestComponent(_hoverPt);
            if (hover != _expandedComponent)
            {
                ExpandComponent(null);
            }

            if (_hoverTimer == null)
            {
                _hoverTimer = new Timer(0.5, () =>
                {
                    // When the timer fires, only a component's box, not its port lists, counts,
                    // and it is tested at the last recorded hover point.
                    var comp = HitTestComponent(_hoverPt, true, false);
                    if (comp != null)
                    {
                        ExpandComponent(comp);
                    }
                }, true);
            }

            _hoverPt = pt;
            _hoverTimer.Restart();
        }

        /// <summary>
        /// Stops a pending expansion; a component that is already expanded stays expanded.
        /// </summary>
        void CancelHover()
        {
            _hoverTimer?.Stop();
        }

        /// <summary>
        /// Maps the pointer onto the same grid cell layout used by AutoArrange and returns that
        /// cell's rectangle as the add button. Nothing is returned left of the input area, in the
        /// gaps between cells, where the cell reaches the output area, or where any Normal
        /// component, including its port lists, overlaps the cell.
        /// </summary>
        Rectangle? HitTestAddButton(Vector pt)
        {
            double inputPortsWidth = CalculateInputPortsAreaWidth();

            if (pt.X < inputPortsWidth)
                return null;

            // Example with an input area of 100 and default sizes: the point (300, 120) gives col
            // = (300 - 250) / 300 = 0 and row = (120 - 100) / 150 = 0, so the cell is (250, 100,
            // 150, 50), which contains the point.
            int col = (int)((pt.X - inputPortsWidth - HorizontalSpacing) / (_componentCollapsedSize.Width + HorizontalSpacing));
            int row = (int)((pt.Y - VerticalSpacing) / (_componentCollapsedSize.Height + VerticalSpacing));
            if (col < 0 || row < 0)
                return null;

            var rect = new Rectangle(inputPortsWidth + HorizontalSpacing + col * (_componentCollapsedSize.Width + HorizontalSpacing), VerticalSpacing + row * (_componentCollapsedSize.Height + VerticalSpacing), _componentCollapsedSize.Width, _componentCollapsedSize.Height);

            var outputPortsComp = _components.FirstOrDefault(xx => xx.Type == WiringComponentType.OutputPorts);
            if (outputPortsComp != null && rect.Right >= BoundsOfComponent(outputPortsComp).Left)
            {
                return null;
            }

            if (!rect.Contains(pt))
                return null;

            // Make sure not occupied
            foreach (var c in _components.Where(xx => xx.Type == WiringComponentType.Normal))
            {
                if (BoundsOfComponent(c, true).IntersectsWith(rect))
                {
                    return null;
                }
            }

            // OK
            return rect;
        }

        /// <summary>
        /// Puts the pair in order so the site always gets (output, input); the two specs are
        /// expected to have opposite directions.
        /// </summary>
        bool CanAddWireInternal(PortSpec a, PortSpec b)
        {
            if (a.InputPort)
            {
                return _site.OnCanAddWire(b, a);
            }
            else
            {
                return _site.OnCanAddWire(a, b);
            }
        }

        /// <summary>
        /// _lastAddedWire is cleared first, so if the site adds the new wire through AddWire during
        /// OnAddWire it becomes the only selection; if it does not, the selection is cleared.
        /// </summary>
        void AddWireInternal(PortSpec a, PortSpec b)
        {
            _lastAddedWire = null;

            if (a.InputPort)
            {
                _site.OnAddWire(b, a);
            }
            else
            {
                _site.OnAddWire(a, b);
            }

            SetSelection(_lastAddedWire);
        }

        bool EditWireSourceInternal(Wire w, PortSpec newSource)
        {
            // A null port means the end was dropped on empty space; the wire is left unchanged and
            // false is returned.
            if (newSource == null)
                return false;

            return _site.OnEditWireSource(w, newSource);
        }

        bool EditWireTargetInternal(Wire w, PortSpec newTarget)
        {
            if (newTarget == null)
                return false;

            return _site.OnEditWireTarget(w, newTarget);
        }

        /// <summary>
        /// Every selection mutation goes through here, notifying the site first and then repainting
        /// the selection highlights.
        /// </summary>
        void OnSelectionChanged()
        {
            _site.OnSelectionChanged();
            Invalidate();
        }

        void HandleMouseMove(Vector pt)
        {
            PortSpec newHotPort = null;

            bool isStart;
            bool _;
            // While the pointer is over a handle of a selected wire, no port is highlighted, so
            // the handle and the port under it do not both look active.
            if (HitTestWireHandle(pt, PointerKind.Mouse, out isStart, out _) == null)
            {
                newHotPort = HitTestPorts(pt);
            }

            // A change of hot port clears the wire hover and cancels the hover timer, which
            // DetectHover below then restarts.
            if (newHotPort != _mouseOverPort)
            {
                _mouseOverWire = null;
                _mouseOverPort = newHotPort;

                Invalidate();
                CancelHover();
            }

            DetectHover(pt);

            // Wire hover is only tracked when the pointer is not over a Normal component or its
            // port lists, so wires under a box never highlight.
            if (HitTestComponent(pt, true, true) == null)
            {
                var wire = HitTestWire(pt);
                if (wire != _mouseOverWire)
                {
                    _mouseOverWire = wire;
                    _mouseOverPort = null;
                    Invalidate();
                    CancelHover();
                }
            }

            // The add button follows the pointer only while its popup is closed and the view is
            // not in blank-slate mode, where the button stays fixed; it is hidden while a wire is
            // hovered.
            if (!_addButtonPressed && !_blankSlateMode)
            {
                Rectangle? newButtonRect = null;
                if (_mouseOverWire == null)
                {
                    newButtonRect = HitTestAddButton(pt);
                }

                if (_addButtonRect != newButtonRect)
                {
                    _addButtonRect = newButtonRect;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Wires take priority over components. An item already in the selection leaves the
        /// selection unchanged, an unselected one becomes the only selection, and empty space
        /// clears the selection.
        /// </summary>
        void HandleMouseRightClick(Vector pt)
        {
            TakeFocus(true);

            var wire = HitTestWire(pt);
            if (wire != null)
            {
                // Yes, was it selected
                if (!IsSelected(wire))
                {
                    SetSelection(wire);
                }
            }
            else
            {
                var comp = HitTestComponent(pt, false, true);
                if (comp != null)
                {
                    // Yes, was it selected
                    if (!IsSelected(comp))
                    {
                        SetSelection(comp);
                    }
                }
                else
                {
                    SetSelection(null);
                }
            }
        }

        /// <summary>
        /// Selects the wire or component body under the point and then always notifies the site,
        /// even when empty space was double-clicked.
        /// </summary>
        void HandleDoubleClick(Vector pt)
        {
            var wire = HitTestWire(pt);
            if (wire != null)
            {
                SetSelection(wire);
            }
            else
            {
                var comp = HitTestComponent(pt, false, false);
                if (comp != null)
                {
                    SetSelection(comp);
                }
            }

            _site.OnDoubleClick();
        }

        void HandleAddButtonClicked()
        {
            // While PointerLock reports true, the add button does nothing.
            if (PointerLock != null && PointerLock())
                return;

            _addButtonPressed = true;
            Invalidate();

            // _addButtonRect must have a value here; HandleClick only gets here after checking
            // that it does and that it contains the point.
            _site.OnAddPopup(_addButtonRect.Value);

            // The pressed look is kept until the callback passed to
            // Application.NotifyInputFilterRemoved runs, so the button stays pressed while the
            // popup is open.
            Application.NotifyInputFilterRemoved(() =>
            {
                _addButtonPressed = false;
                Invalidate();
            });
        }

        /// <summary>
        /// Returns the gesture for a press, or null when one is already running, when Shift is
        /// held, or when the press was handled at once. The checks run in priority order: add
        /// button (mouse only), handles of selected wires, Normal component ports and bodies,
        /// environment move strips, environment ports, wire bodies, area resize edges, area bodies,
        /// then box selection for a mouse.
        /// </summary>
        Gesture HandleClick(Touch touch)
        {
            if (_gesture != null)
                return null;

            TakeFocus(true);

            if (Keyboard.IsKeyPressed(Key.Shift))
            {
                return null;
            }

            var pt = touch.ViewPoint(this);

            if (_addButtonRect != null && touch.PointerKind == PointerKind.Mouse)
            {
                if (_addButtonRect.Value.Contains(pt))
                {
                    // The touch is cancelled before the popup opens so the press does not go on to
                    // drive any other gesture.
                    touch.Update(TouchState.Cancelled);
                    HandleAddButtonClicked();
                    return null;
                }
            }

            // Hit test selected wires
            bool start, adjustment;
            var wire = HitTestWireHandle(pt, touch.PointerKind, out start, out adjustment);
            if (wire != null)
            {
                if (adjustment)
                {
                    return CreateWireAdjustGesture(touch, wire, start);
                }
                else
                {
                    return CreateDragWireGesture(touch, wire, start);
                }
            }

            // Hit test all component bodies
            var component = HitTestComponent(pt, true, true);
            if (component != null)
            {
                // Ports?
                var port = HitTestComponentPorts(component, pt);
                if (port != null)
                {
                    return CreateDragFromPortGesture(touch, port);
                }

                // Component body?
                return CreateDragComponentGesture(touch, component);
            }

            // Move strips are checked before environment port hit areas; for touch, the 40-unit
            // strip overlaps the port hit area, so it takes those presses.
            var envPort = HitTestMovePort(pt, touch.PointerKind);
            if (envPort != null)
            {
                return CreateDragEnvironmentPortGesture(touch, envPort);
            }

            // Hit test environment component ports
            foreach (var comp in _components.Where(x => x.Type != WiringComponentType.Normal))
            {
                var port = HitTestComponentPorts(comp, pt);
                if (port != null)
                {
                    return CreateDragFromPortGesture(touch, port);
                }
            }

            // Hit test to see if we clicked on a wire
            var hitWire = HitTestWire(pt);
            if (hitWire != null)
            {
                if (Keyboard.IsKeyPressed(Key.Control))
                {
                    // Ctrl toggles the clicked wire in a multi-selection; without Ctrl an already
                    // selected wire keeps the current selection.
                    SetSelected(hitWire, !IsSelected(hitWire));
                }
                else
                {
                    if (!IsSelected(hitWire))
                        SetSelection(hitWire);
                }
                ExpandComponent(null);
                // Selecting a wire needs no drag, so the touch is cancelled and no gesture is
                // returned.
                touch.Update(TouchState.Cancelled);
                return null;
            }

            // Is it a resize gesture?
            component = HitTestResizeComponent(pt);
            if (component != null)
            {
                return CreateResizeEnvironmentComponentGesture(touch, component);
            }

            // Hit test environment components
            component = HitTestComponent(pt, false, true);
            if (component != null && component.Type != WiringComponentType.Normal)
            {
                if (Keyboard.IsKeyPressed(Key.Control))
                {
                    SetSelected(component, !IsSelected(component));
                }
                else
                {
                    if (!IsSelected(component))
                        SetSelection(component);
                }
                return null;
            }

            // A touch on empty space starts nothing, so touch drags there are left to
            // base.OnTouch.
            if (touch.PointerKind == PointerKind.Mouse)
            {
                // Otherwise box select
                return CreateBoxSelectGesture(touch);
            }

            return null;
        }

        /// <summary>
        /// Dragging an adjustment handle changes that end's inset by the horizontal movement: the
        /// start inset grows when moving right and the end inset grows when moving left, with a
        /// minimum of 10. Example: an inset of 30 dragged 50 units left at the start gives 30 - 50
        /// = -20, clamped to 10. The wire is left out of normal drawing through _gestureWire and
        /// drawn highlighted by _postdraw.
        /// </summary>
        Gesture CreateWireAdjustGesture(Touch touch, Wire wire, bool wireStart)
        {
            double originalWireAdjustment = wireStart ? wire.StartCurveInset : wire.EndCurveInset;
            var startPoint = touch.ViewPoint(this);

            _gestureWire = wire;
            _postdraw = (ctx) =>
            {
                var i = ShapeForWire(wire);
                if (i != null)
                {
                    DrawWire(ctx.Canvas, i.Value, _themeDataWires.Colors.Resolve(ControlState.MouseOver));
                    DrawWireHandles(ctx.Canvas, i.Value);
                }
            };

            return new GestureDrag(this)
            {
                ContinueDrag = (t) =>
                {
                    double newAdjustment;
                    if (wireStart)
                    {
                        newAdjustment = Math.Max(10, originalWireAdjustment + t.ViewPoint(this).X - startPoint.X);
                        wire.StartCurveInset = newAdjustment;
                    }
                    else
                    {
                        newAdjustment = Math.Max(10, originalWireAdjustment - (t.ViewPoint(this).X - startPoint.X));
                        wire.EndCurveInset = newAdjustment;
                    }

                    Invalidate();
                    // Each manual change tells the site to cancel auto layout.
                    _site.OnCancelAutoLayout();
                },

                Finished = (t) => 
                {
                    _postdraw = null;
                    _gestureWire = null;
                    Invalidate();
                },
            };
        }

        /// <summary>
        /// Dragging an endpoint handle rewires that end. fromPort is the fixed opposite end and
        /// toPort starts as the dragged end's current port. ShapeForWire(wire).Value needs a
        /// resolvable wire, which holds because HitTestWireHandle only returns wires whose ends
        /// resolve.
        /// </summary>
        Gesture CreateDragWireGesture(Touch touch, Wire wire, bool wireStart)
        {
            var bezier = ShapeForWire(wire);
            double adjustmentHandleOriginalXPos = wireStart ? bezier.Value.Curve.Start.X : bezier.Value.Curve.End.X;
            double insetCollapse = 0;

            // Get the original source/target components etc...
            var fromPort = PortSpecFromWire(wire, !wireStart);
            var toPort = PortSpecFromWire(wire, wireStart);
            var toPoint = touch.ViewPoint(this);

            return new GestureDrag(this)
            {
                DetectMovement = true,

                StartDrag = (t) =>
                {
                    _postdraw = (ctx) =>
                    {
                        // insetCollapse is added only to the dragged end's inset, so the preview
                        // can pull that inset in without changing the stored value.
                        var s = ShapeForWireBeingDragged(fromPort, toPort, toPoint, wire.StartCurveInset + (wireStart ? insetCollapse : 0), wire.EndCurveInset + (wireStart ? 0 : insetCollapse));
                        DrawWire(ctx.Canvas, s, _themeDataWires.Colors.Resolve(ControlState.MouseOver));
                        DrawWireHandles(ctx.Canvas, s);
                    };
                    _gestureWire = wire;
                },

                ContinueDrag = (t) =>
                {
                    toPoint = touch.ViewPoint(this);

                    // The dragged end snaps to any valid drop port under the pointer; otherwise it
                    // follows the pointer freely and toPort becomes null.
                    toPort = HitTestDropPort(fromPort, toPoint);
                    _mouseOverPort = toPort;
                    DetectHover(toPoint);

                    // Calculate the bounded adjustment
                    var i = ShapeForWireBeingDragged(fromPort, toPort, toPoint, wire.StartCurveInset, wire.EndCurveInset);
                    // Keeps the adjustment handle from moving past where it started. Example:
                    // start at 100 with an inset of 60 puts the handle at 160; dragging the start
                    // to 130 gives 130 + 60 > 160, so insetCollapse = 160 - 60 - 130 = -30 and the
                    // preview inset is 30, which holds the curve start at 160. The inset never
                    // drops below 10.
                    if (wireStart)
                    {
                        if (i.Start.X + wire.StartCurveInset > adjustmentHandleOriginalXPos)
                        {
                            insetCollapse = adjustmentHandleOriginalXPos - wire.StartCurveInset - i.Start.X;
                            if (insetCollapse > 0)
                                insetCollapse = 0;
                            if (wire.StartCurveInset + insetCollapse < 10)
                                insetCollapse = 10 - wire.StartCurveInset;
                        } 
                    }
                    else
                    {
                        // Mirror image for the target end: the handle must not move left of its
                        // starting position.
                        if (i.End.X - wire.EndCurveInset < adjustmentHandleOriginalXPos)
                        {
                            insetCollapse = -(adjustmentHandleOriginalXPos + wire.EndCurveInset - i.End.X);
                            if (insetCollapse > 0)
                                insetCollapse = 0;
                            if (wire.EndCurveInset + insetCollapse < 10)
                                insetCollapse = 10 - wire.EndCurveInset;
                        }
                    }

                    Invalidate();
                    UpdateContentSize();
                },

                Finished = (t) =>
                {
                    _postdraw = null;
                    _gestureWire = null;
                    _mouseOverPort = null;

                    // Wire change?
                    PortSpec wireSource = PortSpecFromWire(wire, true);
                    PortSpec wireTarget = PortSpecFromWire(wire, false);
                    // Dragging the start replaces the source and dragging the end replaces the
                    // target; only one edit is sent, the source being checked first.
                    var newSource = wireStart ? toPort : fromPort;
                    var newTarget = wireStart ? fromPort : toPort;

                    bool edited = false;
                    if (wireSource != newSource)
                    {
                        edited = EditWireSourceInternal(wire, newSource);
                    } else if (wireTarget != newTarget)
                    {
                        edited = EditWireTargetInternal(wire, newTarget);
                    }

                    // When the wire is edited, keep the adjustment to the ondrop location
                    if (edited)
                    {
                        if (wireStart)
                        {
                            wire.StartCurveInset += insetCollapse;
                        }
                        else
                        {
                            wire.EndCurveInset += insetCollapse;
                        }
                    }

                    Invalidate();
                }
            };
        }

        /// <summary>
        /// Drags a new wire out of a port. The selection is cleared on press, the preview runs from
        /// the port to the pointer or the snapped drop port with insets of 10, and releasing over a
        /// valid port asks the site to add the wire.
        /// </summary>
        Gesture CreateDragFromPortGesture(Touch touch, PortSpec port)
        {
            SetSelection(null);

            var fromPort = port;
            PortSpec toPort = null;
            var toPoint = touch.ViewPoint(this);

            return new GestureDrag(this)
            {
                DetectMovement = true,

                StartDrag = (t) =>
                {
                    _postdraw = (ctx) =>
                    {
                        var s = ShapeForWireBeingDragged(fromPort, toPort, toPoint, 10, 10);
                        DrawWire(ctx.Canvas, s, _themeDataWires.Colors.Resolve(ControlState.MouseOver));
                        DrawWireHandles(ctx.Canvas, s);
                    };
                    ExpandComponent(null);
                },

                ContinueDrag = (t) =>
                {
                    var pt = t.ViewPoint(this);
                    toPoint = pt;

                    toPort = HitTestDropPort(port, pt);
                    _mouseOverPort = toPort;
                    DetectHover(pt);
                    Invalidate();
                    UpdateContentSize();
                },

                ReleaseDrag = (t) =>
                {
                    if (toPort != null)
                    {
                        AddWireInternal(fromPort, toPort);
                    }
                },

                Tap = (t) =>
                {
                    foreach (var w in _wires)
                    {
                        if (port.InputPort)
                        {
                            if (w.TargetComponent == port.Component && w.TargetPort == port.Component.InputPortName(port.PortIndex))
                            {
                                SetSelected(w, true);
                            }
                        }
                        else
                        {
                            if (w.SourceComponent == port.Component && w.SourcePort == port.Component.OutputPortName(port.PortIndex))
                            {
                                SetSelected(w, true);
                            }
                        }
                    }
                },

                Finished = (t) =>
                {
                    _postdraw = null;
                    _mouseOverPort = null;
                    Invalidate();
                    UpdateContentSize();
                }
            };
        }

        /// <summary>
        /// Moves the whole selection of components with grid snapping. Ctrl toggles the pressed
        /// component; otherwise an unselected component becomes the only selection, while an
        /// already selected one keeps the group so it moves together.
        /// </summary>
        Gesture CreateDragComponentGesture(Touch touch, Component comp)
        {
            // Update selection
            if (Keyboard.IsKeyPressed(Key.Control))
            {
                SetSelected(comp, !IsSelected(comp));
            }
            else if (!IsSelected(comp))
            {
                SetSelection(comp);
            }

            // Create box snap
            var snapper = new BoxSnap
            {
                LeftGap = HorizontalSpacing,
                TopGap = VerticalSpacing,
                HorizontalSpacing = HorizontalSpacing,
                VerticalSpacing = VerticalSpacing,
                HorizontalSize = _componentCollapsedSize.Width,
                VerticalSize = _componentCollapsedSize.Height
            };

            // The snap grid starts after the input area, the same origin AutoArrange and
            // HitTestAddButton use.
            var inputPortsComp = _components.FirstOrDefault(x => x.Type == WiringComponentType.InputPorts);
            if (inputPortsComp != null)
            {
                snapper.LeftGap = snapper.HorizontalSpacing + inputPortsComp.Position.X;
            }

            foreach (var c in _selection.OfType<Component>())
            {
                // WorkPosition stores each selected component's starting point; every move is
                // computed from it plus the total pointer movement, so rounding does not build up.
                c.WorkPosition = c.Position;
            }
            foreach (var c in _components.Where(x => x.Type == WiringComponentType.Normal && !IsSelected(x)))
            {
                snapper.AddStaticRectangle(BoundsOfComponent(c));
            }
            // The dragged component's own starting box is a snap target, so it can be snapped back
            // into place.
            snapper.AddStaticRectangle(BoundsOfComponent(comp));

            var ptStart = touch.ViewPoint(this);

            return new GestureDrag(this)
            {
                DetectMovement = true,

                StartDrag = (t) =>
                {
                    _predraw = (ctx) =>
                    {
                        // Figure out the work position of component
                        if (snapper != null && !Keyboard.IsKeyPressed(Key.Shift))
                        {
                            // Position is swapped to WorkPosition only to measure the starting box
                            // and is restored before anything else reads it; the ghost is drawn at
                            // 25% alpha under the content, with construction lines for the current
                            // bounds.
                            var orig = comp.Position;
                            comp.Position = comp.WorkPosition;
                            var compBounds = BoundsOfComponent(comp);
                            comp.Position = orig;
                            var opts = new DrawableOptions
                            {
                                Alpha = 0.25f,
                            };
                            ctx.DrawDrawable(_themeDataComponent.Background, compBounds, opts);

                            var compBounds2 = BoundsOfComponent(comp);
                            using (var paint = new SkiaSharp.SKPaint() { Color = _themeData.ConstructionLineColor.ToSK(), IsStroke = true, StrokeWidth = 1, IsAntialias = true })
                            { 
                                foreach (var l in snapper.GetConstructionLines(compBounds2))
                                {
                                    ctx.Canvas.DrawLine((float)l.start.X, (float)l.start.Y, (float)l.end.X, (float)l.end.Y, paint);
                                }
                            }
                        }
                    };
                    ExpandComponent(null);
                },

                ContinueDrag = (t) =>
                {
                    var pt = t.ViewPoint(this);

                    double inputPortsAreaWidth = CalculateInputPortsAreaWidth() + HorizontalSpacing;

                    // First pass: each selected component is moved tentatively and the pointer
                    // offset is pushed so that no box goes left of the input area plus one gap, or
                    // so high that its input port list would cross y = 0. Example: a limit of 250
                    // and a box left edge of 230 push the offset right by 20.
                    foreach (var c in _selection.OfType<Component>())
                    {
                        c.Position = c.WorkPosition + pt - ptStart;
                        var b = BoundsOfComponent(c);
                        if (b.Left < inputPortsAreaWidth)
                            pt.X += inputPortsAreaWidth - b.Left;

                        double dy = b.Top - _themeDataComponentPortsInput.Padding.Height - c.InputPortCount * _themeDataComponentPortsInput.PortHeight ;
                        if (dy < 0)
                            pt.Y -= dy;
                    }
                    comp.Position = comp.WorkPosition + pt - ptStart;
                    if (!Keyboard.IsKeyPressed(Key.Shift))
                    {
                        // Snapping is measured on the dragged component only, and the resulting
                        // offset is then applied to the whole selection; holding Shift skips it.
                        var snap = snapper.CalculateSnap(BoundsOfComponent(comp));
                        pt += snap;
                    }

                    foreach (var c in _selection.OfType<Component>())
                    {
                        c.Position = c.WorkPosition + pt - ptStart;
                    }
                    Invalidate();
                    UpdateContentSize();
                    _site.OnCancelAutoLayout();
                },

                Finished = (t) =>
                {
                    _predraw = null;
                }
            };
        }

        /// <summary>
        /// Moves one environment port vertically. Its offset is kept at 40 or more and at least 25
        /// away from every other port of the same area.
        /// </summary>
        Gesture CreateDragEnvironmentPortGesture(Touch touch, PortSpec port)
        {
            var ptStart = touch.ViewPoint(this);
            var offsetStart = new Vector(0, port.Component.GetOffsetOfPort(port.PortIndex));

            ExpandComponent(null);

            // Snap
            return new GestureDrag(this)
            {
                ContinueDrag = (t) =>
                {
                    var pt = t.ViewPoint(this);
                    double y = offsetStart.Y + pt.Y - ptStart.Y;
                    if (y < 40)
                        y = 40;

                    // Try snapping
                    bool? snapBefore = null;
                    int count = port.Component.Type == WiringComponentType.InputPorts ? port.Component.OutputPortCount : port.Component.InputPortCount;
                    for (int i = 0; i < count; i++)
                    {
                        if (port.PortIndex == i)
                            continue;

                        var p = port.Component.GetOffsetOfPort(i);
                        // On a collision the port is set exactly 25 from that neighbour on the
                        // side it came from, and the scan restarts so chains of neighbours are
                        // resolved. Example: with ports at 100 and 125, a drag to 110 goes to 125,
                        // then to 150, and stays there.
                        if (Math.Abs(p - y) < 25)
                        {
                            // The side is fixed by the first collision of each move so the port is
                            // not pushed back and forth; being pushed above 40 moves it 25 back
                            // down and switches to placing it after.
                            if (snapBefore == null)
                                snapBefore = y > p;

                            if (snapBefore == true)
                            {
                                y = p + 25;
                            } 
                            else
                            {
                                y = p - 25;
                            }

                            if (y < 40)
                            {
                                y += 25;
                                snapBefore = true;
                            }

                            i = -1;
                        }
                    }

                    port.Component.SetOffsetOfPort(port.PortIndex, y);

                    Invalidate();
                    UpdateContentSize();
                    _site.OnCancelAutoLayout();
                },
            };
        }

        /// <summary>
        /// Resizes an environment area. During the drag only the drawing changes, through
        /// _adjustComponentBounds; the new width is stored on release. The width is clamped to
        /// 50–300, the input area grows with a rightward drag and the output area with a leftward
        /// one.
        /// </summary>
        Gesture CreateResizeEnvironmentComponentGesture(Touch touch, Component comp)
        {
            ExpandComponent(null);

            double resizingWidth = comp.Position.X;
            var ptStart = touch.ViewPoint(this);
            comp.WorkPosition = comp.Position;
            _adjustComponentBounds = (Component compDrawing, ref Rectangle compBounds) =>
            {
                if (compDrawing == comp)
                {
                    if (compDrawing.Type == WiringComponentType.InputPorts)
                    {
                        compBounds.Width = resizingWidth;
                    }
                    else
                    {
                        // The output area keeps its right edge fixed while its preview width
                        // changes.
                        compBounds.Left = compBounds.Right - resizingWidth;
                        compBounds.Width = resizingWidth;
                    }
                }
            };
            return new GestureDrag(this)
            {
                ContinueDrag = (t) =>
                {
                    var pt = touch.ViewPoint(this) - ptStart;
                    double width;
                    if (comp.Type == WiringComponentType.InputPorts)
                    {
                        width = comp.WorkPosition.X + pt.X;
                    }
                    else
                    {
                        width = comp.WorkPosition.X - pt.X;
                    }

                    if (width < MinimumPortAreaWidth)
                        width = MinimumPortAreaWidth;
                    if (width > MaximumPortAreaWidth)
                        width = MaximumPortAreaWidth;

                    resizingWidth = width;
                    Invalidate();
                },
                ReleaseDrag = (t) =>
                {
                    if (comp.Type == WiringComponentType.InputPorts)
                    {
                        // Widening the input area shifts every Normal component by the same
                        // amount, so their gap to the area is kept. Example: 100 widened to 180
                        // moves every component 80 to the right.
                        double delta = resizingWidth - comp.Position.X;
                        foreach (var c in _components.Where(x => x.Type == WiringComponentType.Normal))
                        {
                            c.Position = new Vector(c.Position.X + delta, c.Position.Y);
                        }
                    }

                    // The area's width lives in Position.X; Y is always written as 0.
                    comp.Position = new Vector(resizingWidth, 0);
                },
                Finished = (t) =>
                {
                    _adjustComponentBounds = null;
                    Invalidate();
                }
            };
        }

        /// <summary>
        /// The rectangle is passed by ref so the hook can change the bounds OnDraw is about to use,
        /// in place.
        /// </summary>
        delegate void delAdjustComponentBounds(Component comp, ref Rectangle compBounds);

        /// <summary>
        /// Without Ctrl the selection is cleared on press; the box runs from the press point to the
        /// current pointer and is drawn by _postdraw until the gesture ends.
        /// </summary>
        Gesture CreateBoxSelectGesture(Touch touch)
        {
            ExpandComponent(null);

            // Reset selection
            if (!Keyboard.IsKeyPressed(Key.Control))
            {
                SetSelection(null);
            }

            var topLeft = touch.ViewPoint(this);
            var box = new Rectangle(topLeft, Size.Empty);

            _postdraw = (ctx) =>
            {
                ctx.DrawDrawable(_themeData.BoxSelectionHighlight, box);
            };

            return new BoxSelectGesture(this)
            {
                ContinueDrag = (t) =>
                {
                    box = Rectangle.FromCoords(topLeft, t.ViewPoint(this));
                    Invalidate();
                },

                ReleaseDrag = (t) =>
                {
                    BoxSelect(box);
                },

                Finished = (t) =>
                {
                    _postdraw = null;
                    Invalidate();
                }
            };
        }

        /// <summary>
        /// Only the boxes of Normal components count, without port lists, wires or areas. With Ctrl
        /// each intersected component is toggled; otherwise the selection is replaced, with one
        /// selection callback for the clear and one for each component added.
        /// </summary>
        void BoxSelect(Rectangle box)
        {
            // When control is pressed, toggle instead
            bool toggle = Keyboard.IsKeyPressed(Key.Control);
            if (toggle)
            {
                foreach (var c in _components.Where(x => x.Type == WiringComponentType.Normal))
                {
                    var bounds = BoundsOfComponent(c);
                    if (bounds.IntersectsWith(box))
                        SetSelected(c, !IsSelected(c));
                }
            }
            else
            {
                SetSelection(null);

                foreach (var c in _components.Where(x => x.Type == WiringComponentType.Normal))
                {
                    var bounds = BoundsOfComponent(c);
                    if (bounds.IntersectsWith(box))
                        SetSelected(c, true);
                }
            }
        }

        /// <summary>
        /// Its own type lets OnTouch recognise box selection and let it continue while PointerLock
        /// is active.
        /// </summary>
        class BoxSelectGesture : GestureDrag
        {
            public BoxSelectGesture(View view)
                : base(view)
            {
            }
        }

        /// <summary>
        /// Theme classes are filled by Theme.GetClass from the class name plus a suffix in
        /// OnLoadTheme; the initialisers give the values used when the theme leaves a field unset.
        /// </summary>
        class ThemeData
        {
            public Color ConstructionLineColor = Color.White;
            public IDrawable Background;
            public Font BlankSlateFont;
            public Color BlankSlateTextColor = Color.White;
            public IDrawable AddButton;
            public IDrawable BoxSelectionHighlight;
        }

        class ThemeDataEnvPorts
        {
            public IDrawable Background;
            public IDrawable Overlay;
            public IDrawable PortBackground;
            public IColor PortTextColor;
            public EdgeInsets PortTextPadding = EdgeInsets.Zero;
            public Gravity PortTextAlignment = Gravity.VCenterLeft;
            public Font PortFont;
            public Font TitleFont;
            public Color TitleTextColor = Color.Clear;
            /// <summary>
            /// Rows are the font size plus 8, so a 12-unit font gives 20-unit rows; PortFont must
            /// be set, or reading this throws.
            /// </summary>
            public double PortHeight => PortFont.Size + 8;
        }

        class ThemeDataComponent
        {
            public IDrawable Background;
            public IColor TextColor;
            public Font Font;
        }

        class ThemeDataComponentPorts
        {
            public IDrawable Background;
            public EdgeInsets Padding = EdgeInsets.Zero;
            public IDrawable PortBackground;
            public IColor PortTextColor;
            public EdgeInsets PortTextPadding = EdgeInsets.Zero;
            public Gravity PortTextAlign = Gravity.Center;
            public Font PortFont;
            public double PortHeight => PortFont.Size + 8;
            /// <summary>
            /// How far inside the box edge a wire attaches to an expanded port.
            /// </summary>
            public double WireIntrude;
        }

        class ThemeDataWires
        {
            public Dictionary<string, Color> TypeColors;
            public Color HandleFillColor = Color.Clear;
            public IColor Colors;
        }

        ThemeData _themeData;
        ThemeDataEnvPorts _themeDataEnvPortsInput;
        ThemeDataEnvPorts _themeDataEnvPortsOutput;
        ThemeDataComponent _themeDataComponent;
        ThemeDataComponentPorts _themeDataComponentPortsInput;
        ThemeDataComponentPorts _themeDataComponentPortsOutput;
        ThemeDataWires _themeDataWires;
        /// <summary>
        /// Per-colour component themes, indexed by (int)Component.Color; OnDraw fills entries on
        /// first use and OnLoadTheme empties the cache, so colour indices must stay below 15.
        /// </summary>
        ThemeDataComponent[] _themeDataComponentColored = new ThemeDataComponent[15];

        /// <summary>
        /// Set by AddWire and cleared by AddWireInternal, so that a wire the site adds
        /// synchronously can be selected.
        /// </summary>
        Wire _lastAddedWire;
        Component _expandedComponent;
        /// <summary>
        /// The add button's rectangle, or null when no button is shown; it is fixed in blank-slate
        /// mode and otherwise follows the grid cell under the pointer.
        /// </summary>
        Rectangle? _addButtonRect;
        bool _addButtonPressed;
        PortSpec _mouseOverPort;
        Wire _mouseOverWire;
        Wire _gestureWire;
        Timer _hoverTimer;
        Vector _hoverPt;
        /// <summary>
        /// The gesture currently driven by OnTouch; while it is set HandleClick starts nothing new
        /// and UpdateContentSize never shrinks the extent.
        /// </summary>
        Gesture _gesture;
        IWiringViewSite _site;
        /// <summary>
        /// Gesture drawing hooks: _predraw paints under all content and _postdraw over it.
        /// </summary>
        Action<DrawingContext> _predraw;
        Action<DrawingContext> _postdraw;
        delAdjustComponentBounds _adjustComponentBounds;
        List<Element> _selection = new List<Element>();
        List<Component> _components = new List<Component>();
        List<Wire> _wires = new List<Wire>();
        /// <summary>
        /// One grid cell's box, also the size of every collapsed component and of the add button.
        /// </summary>
        Size _componentCollapsedSize = new Size(150, 50);
        bool _portsVisible = true;
        /// <summary>
        /// Starting true means an empty view makes no mode transition, so the add button is first
        /// placed by OnGeometryChanged.
        /// </summary>
        bool _blankSlateMode = true;
        double HorizontalSpacing = 150;
        double VerticalSpacing = 100;

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();

            _themeData = Theme.GetClass<ThemeData>(ResolvedThemeClass);
            _themeDataEnvPortsInput = Theme.GetClass<ThemeDataEnvPorts>(ResolvedThemeClass + ".InputPortArea");
            _themeDataEnvPortsOutput = Theme.GetClass<ThemeDataEnvPorts>(ResolvedThemeClass + ".OutputPortArea");
            _themeDataComponent = Theme.GetClass<ThemeDataComponent>(ResolvedThemeClass + ".Object");
            _themeDataComponentPortsInput = Theme.GetClass<ThemeDataComponentPorts>(ResolvedThemeClass + ".ObjectInputPorts");
            _themeDataComponentPortsOutput = Theme.GetClass<ThemeDataComponentPorts>(ResolvedThemeClass + ".ObjectOutputPorts");
            _themeDataWires = Theme.GetClass<ThemeDataWires>(ResolvedThemeClass + ".Wires");
            _themeDataComponentColored = new ThemeDataComponent[15];

            // Sizing was skipped until now because port heights need the theme.
            UpdateContentSize();
        }

        /// <summary>
        /// Optional callback. While it returns true, presses that create a gesture are cancelled,
        /// except box selection, and the add button does not react.
        /// </summary>
        public Func<bool> PointerLock
        {
            get;
            set;
        }

        protected override void OnTouch(Touch touch)
        {
            bool tempGestureCreated = false;

            if (touch.IsMouseMove)
            {
                HandleMouseMove(touch.ViewPoint(this));
            }
            else if (touch.State == TouchState.Began && touch.IsAlternate)
            {
                HandleMouseRightClick(touch.ViewPoint(this));
            }
            else if (touch.State == TouchState.Began)
            {
                // Check for doubleclick
                if (touch.TapCount == 2)
                {
                    HandleDoubleClick(touch.ViewPoint(this));
                }
                else
                {
                    tempGestureCreated = true;
                    var newGesture = HandleClick(touch);
                    if (newGesture != null)
                    {
                        _gesture = newGesture;
                        // Clears _gesture when the gesture ends, so HandleClick will accept the
                        // next press.
                        _gesture.Finished = (t) =>
                        {
                            _gesture = null;
                        };
                    }
                }
            }

            // Update the container gesture
            _gesture?.Update(touch);

            // Detect pointer locking
            if (tempGestureCreated && PointerLock != null && PointerLock())
            {
                if (!(_gesture is BoxSelectGesture))
                {
                    touch.Update(TouchState.Cancelled);
                    return;
                }
            }

            base.OnTouch(touch);
        }

        /// <summary>
        /// The cursor checks follow part of HandleClick's priority: wire handles (horizontal resize
        /// for adjustment handles, crosshair for endpoints), port move strips, area resize edges,
        /// then Normal component bodies.
        /// </summary>
        protected override void OnSetCursor(Vector pt)
        {
            bool isStart, isAdjustmentHandle;
            if (HitTestWireHandle(pt, PointerKind.Mouse, out isStart, out isAdjustmentHandle) != null)
            {
                if (isAdjustmentHandle)
                {
                    SetCursor(CursorKind.HorizontalResize);
                }
                else
                {
                    SetCursor(CursorKind.Crosshair);
                }
                return;
            }

            if (HitTestMovePort(pt, PointerKind.Mouse) != null)
            {
                SetCursor(CursorKind.Crosshair);
                return;
            }

            if (HitTestResizeComponent(pt) != null)
            {
                SetCursor(CursorKind.HorizontalResize);
                return;
            }

            if (HitTestComponent(pt, true, false) != null)
            {
                SetCursor(CursorKind.Crosshair);
                return;
            }

            base.OnSetCursor(pt);
        }

        protected override void OnKey(Key key)
        {
            // Need to repaint
            if (key.KeyCode == Key.Shift)
            {
                this.Invalidate();
            }

            // Toggle ports
            if (key.IsPress && key.KeyCode == Key.Tab)
            {
                PortsVisible = !PortsVisible;
            }

            base.OnKey(key);
        }

        /// <summary>
        /// Painting order: background, _predraw, the add button with the blank-slate text, plain
        /// wires, the hovered wire, components, selected wires, their handles, and finally
        /// _postdraw. Drawing requires the Skia drawing context, since the canvas is taken from a
        /// cast.
        /// </summary>
        protected override void OnDraw(DrawingContext ctx)
        {
            ctx.DrawDrawable(_themeData.Background, VisibleBounds);

            var canvas = (ctx as SkiaDrawingContext).Surface.Canvas;
            _predraw?.Invoke(ctx);

            // Add button
            if (_addButtonRect.HasValue)
            {
                ctx.DrawDrawable(_themeData.AddButton, _addButtonRect.Value, _addButtonPressed ? ControlState.Pressed : ControlState.Normal);
                if (_blankSlateMode)
                {
                    double maxWidth = 0;
                    foreach (var c in _components)
                    {
                        switch (c.Type)
                        {
                            case WiringComponentType.InputPorts:
                            case WiringComponentType.OutputPorts:
                                maxWidth = Math.Max(BoundsOfComponent(c).Width, maxWidth);
                                break;
                        }
                    }

                    // The hint text sits between the port areas, with the widest area's width
                    // removed from both sides, starting one button height below the button. A
                    // button at 100–150 puts the text at 200, and it is only drawn when the space
                    // is wider than one component.
                    var rect = new Rectangle(maxWidth, _addButtonRect.Value.Bottom + _addButtonRect.Value.Height, VisibleBounds.Width - maxWidth * 2, 10000);
                    if (rect.Width > _componentCollapsedSize.Width)
                    {
                        ctx.DrawText(Translation.T("Click the button above to add objects to this routing diagram.\n(After adding the first object, use the Insert menu or right click to add additional items)"), rect, _themeData.BlankSlateFont, _themeData.BlankSlateTextColor, Gravity.TopCenter, 0);
                    }
                }
            }

            // Draw all wires in this order:
            //    1. Normal wires
            //    2. Mouse over wires

            // Only draw visible wires
            foreach (var w in _wires.Where(x => !IsSelected(x) && x != _gestureWire && x != _mouseOverWire))
            {
                var i = ShapeForWire(w);
                if (i != null)
                {
                    Color color;
                    // Wire kinds with no theme colour are drawn gray; disabled wires are blended
                    // toward the theme's disabled colour.
                    if (!_themeDataWires.TypeColors.TryGetValue(w.Kind, out color))
                    {
                        color = Color.Gray;
                    }

                    if (w.IsDisabled)
                    {
                        color = Color.Blend(color, _themeDataWires.Colors.Resolve(ControlState.Disabled));
                    }

                    DrawWire(canvas, i.Value, color);
                }
            }

            if (_mouseOverWire != null && 
                !IsSelected(_mouseOverWire) && 
                _mouseOverWire != _gestureWire)
            {
                var i = ShapeForWire(_mouseOverWire);
                if (i != null)
                {
                    Color typeColor;
                    if (!_themeDataWires.TypeColors.TryGetValue(_mouseOverWire.Kind, out typeColor))
                    {
                        typeColor = Color.Gray;
                    }
                    var color = Color.Blend(typeColor, _themeDataWires.Colors.Resolve(ControlState.Highlighted));
                    DrawWire(canvas, i.Value, color);
                }
            }

            // Draw components
            var allItems = _components.ToList();
            // Selected components are moved to the end of the list so they paint over the rest,
            // and the expanded component after them so its port lists are never covered.
            foreach (var comp in _selection.OfType<Component>())
            {
                allItems.Remove(comp);
                allItems.Add(comp);
            }
            if (_expandedComponent != null)
            {
                allItems.Remove(_expandedComponent);
                allItems.Add(_expandedComponent);
            }

            // Only draw visible ports and components
            foreach (var comp in allItems)
            {
                var compBounds = BoundsOfComponent(comp);

                switch (comp.Type)
                {
                    case WiringComponentType.InputPorts:
                    case WiringComponentType.OutputPorts:
                        {
                            bool inputPorts = comp.Type == WiringComponentType.InputPorts;
                            var theme = inputPorts ? _themeDataEnvPortsInput : _themeDataEnvPortsOutput;

                            // During an area resize this changes the drawn bounds only; the stored
                            // width changes on release.
                            _adjustComponentBounds?.Invoke(comp, ref compBounds);

                            var st = IsSelected(comp) ? ControlState.MouseOver : ControlState.Normal;
                            ctx.DrawDrawable(theme.Background, compBounds, st);
                            ctx.DrawText(comp.DisplayName, new Rectangle(compBounds.Left, 0, compBounds.Width, theme.TitleFont.Size * 2), theme.TitleFont, theme.TitleTextColor, Gravity.Center, 1);

                            var bounds = compBounds;
                            bounds.Height = theme.PortHeight;
                            for (int i = 0; i < (inputPorts ? comp.OutputPortCount : comp.InputPortCount); i++)
                            {
                                bounds.Top = comp.GetOffsetOfPort(i) - theme.PortHeight / 2;

                                // The input area's ports are output ports, hence the inverted flag
                                // when asking whether a port is hot.
                                var s = IsPortHot(comp, i, !inputPorts) ? ControlState.Highlighted : ControlState.Normal;
                                ctx.DrawDrawable(theme.PortBackground, bounds, s);

                                // Text is inset 8 units on both sides plus another 10 on the
                                // area's outer side, the strip that BoundsOfPort leaves out.
                                var textBounds = bounds.Inflate(-8, 0);
                                if (inputPorts)
                                {
                                    textBounds.Left += 10;
                                    textBounds.Width -= 10;
                                }
                                else
                                {
                                    textBounds.Width -= 10;
                                }

                                var displayName = inputPorts ? comp.OutputPortName(i) : comp.InputPortName(i);
                                ctx.DrawText(displayName, textBounds, theme.PortFont, theme.PortTextColor.Resolve(s), theme.PortTextAlignment, 1);

                                bounds.Top += theme.PortHeight;
                            }

                            ctx.DrawDrawable(theme.Overlay, compBounds, st);
                            break;
                        }

                    case WiringComponentType.Normal:
                        bool isExpanded = IsComponentExpanded(comp);

                        // Culling uses the full bounds for an expanded component so its port lists
                        // are still drawn when only they are visible.
                        if (isExpanded)
                        {
                            if (!BoundsOfComponent(comp, true).IntersectsWith(VisibleBounds))
                                continue;
                        }
                        else
                        {
                            if (!compBounds.Intersect(VisibleBounds))
                                continue;
                        }

                        if (isExpanded)
                        {
                            var theme = _themeDataComponentPortsInput;
                            var relBounds = compBounds;
                            // The input port list block sits directly above the box, its height
                            // being the ports plus padding.
                            relBounds.Top = compBounds.Top - comp.InputPortCount * theme.PortHeight - theme.Padding.Height;
                            relBounds.Height = comp.InputPortCount * theme.PortHeight + theme.Padding.Height;

                            ctx.DrawDrawable(theme.Background, relBounds);
                            var bounds = relBounds.ApplyInsets(theme.Padding);
                            bounds.Height = theme.PortHeight;
                            for (int i = 0; i < comp.InputPortCount; i++)
                            {
                                var st = IsPortHot(comp, i, true) ? ControlState.Highlighted : ControlState.Normal;
                                ctx.DrawDrawable(theme.PortBackground, bounds, st);
                                ctx.DrawText(comp.InputPortName(i), bounds.ApplyInsets(theme.PortTextPadding), theme.PortFont, theme.PortTextColor.Resolve(st), theme.PortTextAlign, 1);
                                bounds.Top += theme.PortHeight;
                            }
                        }

                        if (isExpanded)
                        {
                            var theme = _themeDataComponentPortsOutput;
                            var relBounds = compBounds;
                            relBounds.Top = compBounds.Bottom;
                            relBounds.Height = comp.OutputPortCount * theme.PortHeight + theme.Padding.Height;

                            ctx.DrawDrawable(theme.Background, relBounds);
                            var bounds = relBounds.ApplyInsets(theme.Padding);
                            bounds.Height = theme.PortHeight;
                            for (int i = 0; i < comp.OutputPortCount; i++)
                            {
                                var st = IsPortHot(comp, i, false) ? ControlState.Highlighted : ControlState.Normal;
                                ctx.DrawDrawable(theme.PortBackground, bounds, st);
                                ctx.DrawText(comp.OutputPortName(i), bounds.ApplyInsets(theme.PortTextPadding), theme.PortFont, theme.PortTextColor.Resolve(st), theme.PortTextAlign, 1);
                                bounds.Top += theme.PortHeight;
                            }
                        }

                        {
                            var st = IsSelected(comp) ? ControlState.MouseOver : ControlState.Normal;

                            var theme = _themeDataComponent;
                            // Coloured variants are loaded on first use and cached by colour
                            // index.
                            if (comp.Color != BasicColor.Automatic)
                            {
                                theme = _themeDataComponentColored[(int)comp.Color];
                                if (theme == null)
                                {
                                    _themeDataComponentColored[(int)comp.Color] = theme = Theme.GetClass<ThemeDataComponent>(ResolvedThemeClass + ".Object", BasicColors.BackgroundColors[(int)comp.Color]);
                                }
                            }


                            ctx.DrawDrawable(theme.Background, compBounds, st);
                            ctx.DrawText(comp.DisplayName, compBounds, theme.Font, theme.TextColor.Resolve(st), Gravity.Center, 1);
                        }

                        break;

                    default:
                        throw new InvalidOperationException();
                }
            }

            // Draw selected wires
            foreach (var wire in _selection.OfType<Wire>().Where(x => x != _gestureWire))
            {
                var coords = ShapeForWire(wire);
                if (coords != null)
                {
                    DrawWire(canvas, coords.Value, _themeDataWires.Colors.Resolve(ControlState.MouseOver));
                }
            }

            // Draw handles for selected wire
            foreach (var wire in _selection.OfType<Wire>().Where(x => x != _gestureWire))
            {
                var coords = ShapeForWire(wire);
                if (coords != null)
                {
                    DrawWireHandles(canvas, coords.Value);
                }
            }

            _postdraw?.Invoke(ctx);
        }

        protected override void OnHostAttached()
        {
            base.OnHostAttached();
            // A partial arrange keeps components that already have a position and only places the
            // ones still at the origin.
            AutoArrange(true);
            Invalidate();
        }

        protected override void OnGeometryChanged(GeometryFlag flags)
        {
            base.OnGeometryChanged(flags);

            // Resizing the view recentres the blank-slate add button.
            if (_blankSlateMode)
            {
                UpdateBlankSlateLayout();
            }
        }
    }
}
