/*
 * Exposes the engine's running state to network clients and lets them start, stop, restart or
 * toggle it. Each action is delegated to ObvolioApp.Instance.
 */
using Obvolio.Core;
using Ease;

namespace Obvolio.Network
{
    class EngineEndPointHandler : EndPointHandler
    {
        public EngineEndPointHandler()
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
            return new
            {
                isStarted = ObvolioApp.Instance.Environment.IsStarted,
            };
        }

        [HttpPost]
        [HttpRoute("/start")]
        void start()
        {
            ObvolioApp.Instance.StartEngine();
        }

        [HttpPost]
        [HttpRoute("/stop")]
        void stop()
        {
            ObvolioApp.Instance.StopEngine();
        }

        [HttpPost]
        [HttpRoute("/restart")]
        void restart()
        {
            ObvolioApp.Instance.RestartEngine();
        }

        [HttpPost]
        [HttpRoute("/startStop")]
        void startStop()
        {
            // Picks stop or start from IsStarted at the moment of the call, the same flag the root
            // GET reports.
            if (ObvolioApp.Instance.Environment.IsStarted)
            {
                ObvolioApp.Instance.StopEngine();
            }
            else
            {
                ObvolioApp.Instance.StartEngine();
            }
        }

    }
}
