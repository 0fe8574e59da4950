/*
 * Publishes a rack's list of states to remote clients and lets them load a state by index, program
 * number or position. SetRack attaches the rack. With listening on, the rack's state events are
 * forwarded as named events that carry either a small change or the whole rendered list. A state
 * is rendered as its name, program number and color, and the list as the rack name, the current
 * index and the items. Every route does nothing, or returns an empty result, when no rack is
 * attached.
 */
using System.Linq;
using Obvolio.Racks;
using Ease;

namespace Obvolio.Network
{
    public class StatesEndPointHandler : EndPointHandler
    {
        public StatesEndPointHandler()
        {
        }

        /// <summary>
        /// The previous rack is unsubscribed before the new one is stored, so switching racks never
        /// leaves duplicate or stale handlers. Calling SetRack(null, false) detaches completely.
        /// </summary>
        public void SetRack(RackBase rack, bool listen)
        {
            if (_rackBase!=null && _listening)
            {
                _rackBase.StateAdded -= HandleStateAdded;
                _rackBase.StateChanged-=HandleStateChanged;
                _rackBase.StateMoved -= HandleStateMoved;
                _rackBase.StateOrderChanged -= HandleStateOrderChanged;
                _rackBase.StateRemoved-=HandleStateRemoved;
                _rackBase.CurrentStateChanged-=HandleCurrentStateChanged;
                _rackBase.DisplayNameChanged-=HandleDisplayNameChanged;
            }

            _rackBase = rack;
            _listening = listen;

            if (_rackBase!=null && _listening)
            {
                _rackBase.StateAdded += HandleStateAdded;
                _rackBase.StateChanged += HandleStateChanged;
                _rackBase.StateMoved += HandleStateMoved;
                _rackBase.StateOrderChanged += HandleStateOrderChanged;
                _rackBase.StateRemoved += HandleStateRemoved;
                _rackBase.CurrentStateChanged += HandleCurrentStateChanged;
                _rackBase.DisplayNameChanged += HandleDisplayNameChanged;
            }
        }

        object RenderState(State entry)
        {
            if (entry==null)
                return null;

            return new 
            {
                name = entry.Name,
                pc = entry.ProgramNumber,
                color = (int)(entry.Color), 
            };
        }

        /// <summary>
        /// The current index is -1 when the rack has no current state. Items is a lazy projection,
        /// so states are rendered when the response is serialized.
        /// </summary>
        protected object RenderStates()
        {
            if (_rackBase==null)
                return null;

            // Render response
            return new
            {
                name = _rackBase.DisplayName,
                current = _rackBase.CurrentState == null ? -1 : _rackBase.States.IndexOf(_rackBase.CurrentState),
                items = _rackBase.States.Select(x => RenderState(x))
            };
        }

        protected void FireReload()
        {
            // This sends the full list as a "reload" event so that clients can rebuild their view.
            FireEvent("reload", RenderStates());
        }

        void HandleCurrentStateChanged(State obj)
        {
            FireEvent("currentStateChanged", new
            {
                current = _rackBase.States.IndexOf(_rackBase.CurrentState)
            }
            );
        }

        void HandleStateRemoved(int index, State state)
        {
            FireEvent("itemRemoved", new
            {
                index = index
            }
            );
        }

        void HandleStateOrderChanged()
        {
            // A reordering is sent as the whole list rather than as individual moves.
            FireEvent("itemsReload", RenderStates());
        }

        void HandleStateMoved(int from, int to)
        {
            FireEvent("itemMoved", new
            {
                from = from,
                to = to
            }
            );
        }

        void HandleStateChanged(int index, State arg2)
        {
            FireEvent("itemChanged", new
            {
                index=index,
                state=RenderState(arg2)
            }
            );
        }

        void HandleStateAdded(int index, State state)
        {
            FireEvent("itemAdded",new
            {
                index=index,
                state=RenderState(state)
            }
            );
        }

        void HandleDisplayNameChanged()
        {
            FireEvent("nameChanged", new
            {
                name=_rackBase.DisplayName
            });
        }

        [HttpGet, HttpRoute("/")]
        object Get()
        {
            return RenderStates();
        }

        [HttpPost, HttpRoute("/loadStateByIndex")]
        void loadStateByIndex(int index, bool delayed = false)
        {
            if (_rackBase==null)
                return;

            // Valid indexes run from 0 to Count-1. For example, with 3 states, index 3 is rejected
            // with 400.
            if (index < 0 || index >= _rackBase.States.Count)
            {
                throw new HttpException(400, string.Format("Bad Request: Index {0} out of range (should be 0 to {1})", index, _rackBase.States.Count));
            }

            // With delayed set, the load uses DelayLoadMode.Normal. Otherwise it loads
            // immediately.
            _rackBase.LoadStateInteractive(_rackBase.States[index], delayed ? DelayLoadMode.Normal : DelayLoadMode.Immediate);
        }

        [HttpPost, HttpRoute("/loadStateByProgram")]
        void loadStateByProgram(int pr, bool delayed = false)
        {
            if (_rackBase==null)
                return;

            var state = _rackBase.FindStateByProgramNumber(pr);
            if (state == null)
            {
                // An unknown program number is reported as a bad request rather than ignored.
                throw new HttpException(400, string.Format("Bad Request: State with program number {0} not found", pr));
            }

            _rackBase.LoadStateInteractive(state, delayed ? DelayLoadMode.Normal : DelayLoadMode.Immediate);
        }

        [HttpPost, HttpRoute("/loadFirstState")]
        void LoadFirstState(bool delayed = false)
        {
            if (_rackBase==null)
                return;

            _rackBase.LoadFirstState(delayed ? DelayLoadMode.Normal : DelayLoadMode.Immediate);
        }

        [HttpPost, HttpRoute("/loadLastState")]
        void LoadLastState(bool delayed = false)
        {
            if (_rackBase==null)
                return;

            _rackBase.LoadLastState(delayed ? DelayLoadMode.Normal : DelayLoadMode.Immediate);
        }

        [HttpPost, HttpRoute("/loadNextState")]
        void LoadNextState(int direction = 1, bool delayed = false, bool wrap = false)
        {
            if (_rackBase==null)
                return;

            // Direction defaults to 1. Wrap is passed through to the rack's NextState, which steps
            // through the states.
            _rackBase.NextState(direction, delayed ? DelayLoadMode.Normal : DelayLoadMode.Immediate, wrap);
        }

        [HttpGet,HttpRoute("/currentState")]
        object getCurrentState()
        {
            // With no rack, the reply has the same shape, with index -1 and a null state.
            if (_rackBase==null)
                return new { index = -1, state = (object)null };
            else 
                return new
                {
                    index = _rackBase.States.IndexOf(_rackBase.CurrentState),
                    state = RenderState(_rackBase.CurrentState)
                };
        }

        bool _listening;
        RackBase _rackBase;
    }
}
