/*
 * Ties the shared States bindings to one fixed rack. The constructor stores the rack and starts
 * monitoring it with a null second argument, ResolveTarget always returns that rack, and Name
 * reports InvokeName.
 */
using Obvolio.Bindable;
using Topten.GuiKit;
using Obvolio.Racks;
using Obvolio.Core;

namespace Obvolio.Bindable
{
	public class RackStates : Obvolio.Bindable.States
	{
        Obvolio.Racks.Rack _rack;

        public RackStates(Obvolio.Racks.Rack rack)
        {
            _rack = rack;
            this.MonitorRack(_rack, null);
        }

        protected override RackBase ResolveTarget()
        {
            return _rack;
        }

        public override string Name
        {
            get { return InvokeName; }
        }

        public override string DisplayName
        {
            get { return Translation.T("Rack States"); }
        }

        public static string InvokeName = "rack.states";
    }
}
