/*
 * Serves application information to clients: a GET on the root route returns product details, the
 * busy flag and 15 colour pairs. While the endpoint is open over a socket, each busy-state change
 * is pushed as a "busyChanged" event. Subscribing in OnOpen and unsubscribing in OnClose ties
 * those events to the open lifetime.
 */
using System;
using System.Linq;
using Topten.GuiKit.Primitives;
using Topten.JsonKit;
using Obvolio.Core;
using Obvolio.Recordings;
using Ease;

namespace Obvolio.Network
{
    // /api/application

    class ApplicationEndPointHandler : EndPointHandler
    {
        public override void OnOpen()
        {
            BusyState.Changed += HandleBusyChanged;

            base.OnOpen();
        }

        public override void OnClose()
        {
            BusyState.Changed -= HandleBusyChanged;

            base.OnClose();
        }

        protected override void OnPreRest()
        {
        }

        protected override void OnPostRest()
        {
        }

        void HandleBusyChanged(bool busy)
        {
            // Sends BusyState.IsBusy as read when the event fires, not the busy argument passed
            // in.
            FireEvent("busyChanged", new { busy = BusyState.IsBusy });
        }

        [HttpGet, HttpRoute("/")]
        object Get()
        {
            return new
            {
                vendorName = "Example Software",
                productName = "Obvolio",
                productVersion = Edition.FullVersion,
                productCopyright = Edition.CopyrightMessage,
                productEdition = Edition.EditionName,
                buildNumber = int.Parse(Edition.BuildNumber),
                busy = BusyState.IsBusy,
                colors = Enumerable.Range(0, 15).Select(x => new
                {
                    bg = BasicColors.BackgroundColors[x].ToRGBAString(),
                    fg = BasicColors.ForegroundColors[x].ToRGBAString()
                }).ToArray()
            };
        }
    }
}
