/*
 * Callbacks a wiring view makes to its host for selection, auto-layout cancelling, double clicks,
 * checking and adding wires, editing a wire's source or target, and the add popup.
 */
using Topten.GuiKit;

namespace Obvolio.Wiring
{
    public interface IWiringViewSite
    {
        void OnSelectionChanged();
        void OnCancelAutoLayout();
        void OnDoubleClick();

        bool OnCanAddWire(PortSpec from, PortSpec to);
        void OnAddWire(PortSpec from, PortSpec to);
        bool OnEditWireSource(Wire wire, PortSpec from);
        bool OnEditWireTarget(Wire wire, PortSpec to);

        void OnAddPopup(Rectangle addButtonRect);
    }
}
