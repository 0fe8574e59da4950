/*
 * Answers the wiring view with fixed replies: a new wire is allowed only between ports of matching
 * kind, wire edits are always accepted, and the other notifications do nothing.
 */
using Obvolio.Wiring;
using Topten.GuiKit;

namespace ControlsExample
{
    /// <summary>Accepts every wire between ports of the same kind.</summary>
    class DemoWiringSite : IWiringViewSite
    {
        public void OnSelectionChanged() { }
        public void OnCancelAutoLayout() { }
        public void OnDoubleClick() { }
        public bool OnCanAddWire(PortSpec from, PortSpec to) => from.Kind == to.Kind;
        public void OnAddWire(PortSpec from, PortSpec to) { }
        public bool OnEditWireSource(Wire wire, PortSpec from) => true;
        public bool OnEditWireTarget(Wire wire, PortSpec to) => true;
        public void OnAddPopup(Rectangle addButtonRect) { }
    }
}
