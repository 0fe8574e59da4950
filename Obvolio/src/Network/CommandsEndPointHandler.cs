/*
 * Lets a network client list the application's GUI commands and invoke one of them by id.
 */
using Ease;
using System.Linq;

namespace Obvolio.Network
{

    class CommandsEndPointHandler : EndPointHandler
    {
        public CommandsEndPointHandler()
        {
        }

        public override void OnOpen()
        {
            base.OnOpen();
        }

        public override void OnClose()
        {
            base.OnClose();
        }

        [HttpGet]
        [HttpRoute("/")]
        object get()
        {
            return null;
        }

        [HttpGet]
        [HttpRoute("/availableCommands")]
        object list()
        {
            return ObvolioApp.Instance.ProvideCommandList().ToArray();
        }

        [HttpPost]
        [HttpRoute("/invoke")]
        object invoke(string id)
        {
            // The boolean from InvokeGuiCommand is reported as the string "success" or "failed"
            // rather than raised as an error.
            return new
            {
                result = Binding.InvokeGuiCommand(id) ? "success" : "failed"
            };
        }
    }
}
