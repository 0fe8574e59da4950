/*
 * Merges several MIDI sources into one native muxer node that acts as both source and target.
 * Inputs is an observable list whose add, remove and move hooks copy each change into the native
 * item list at the same position. In buffered mode each source is wrapped in its own MidiBuffer,
 * tracked in _bufferMap, and the buffer's handle takes the source's place; unbuffered mode links
 * sources directly. The muxer also caches its activity reading per animation tick and remembers
 * controller values injected into it.
 */
using System;
using System.Collections.Generic;

namespace Obvolio.Core
{
    public class MidiMuxer : ExecutionNode, IMidiSource, IMidiTarget
    {
        private Dictionary<IMidiSource, MidiBuffer> _bufferMap;

        public MidiMuxer(bool buffered) : base(Interop.Construct(ObjectID.MidiMuxer, IntPtr.Zero))
        {
            if (buffered)
            {
                _bufferMap = new Dictionary<IMidiSource, MidiBuffer>();
                _inputs.onItemAdded = (pos, item) =>
                {
                    var buffer = new MidiBuffer();
                    buffer.Owner = this;
                    // _executeMidiInputs is copied when the input is added, so later changes to
                    // ExecuteMidiInputs do not reach existing buffers.
                    buffer.ExecuteMidiSource = _executeMidiInputs;
                    buffer.MidiSource = item;
                    // Keyed by source, so adding the same source twice throws here.
                    _bufferMap.Add(item, buffer);
                    // While there is no group yet, OnExecutionGroupChanged assigns it later.
                    if (Group != null)
                    {
                        buffer.Group = Group;
                        buffer.DebugName = DebugName;
                    }
                    // The native side receives the buffer's handle, not the source's.
                    InsertItem(pos, ((IMidiSource)buffer).SetTarget(this));
                };
                _inputs.onItemRemoved = (pos, item) =>
                {
                    // Throws KeyNotFoundException if the item has no buffer. The buffer is
                    // detached from its source, group and owner before the native item is removed.
                    var buffer = _bufferMap[item];
                    buffer.MidiSource = null;
                    _bufferMap.Remove(item);
                    buffer.Group = null;
                    buffer.Owner = null;
                    ((IMidiSource)buffer).ClearTarget();
                    RemoveItem(pos);
                };
            }
            else
            {
                _inputs.onItemAdded = delegate(int pos, IMidiSource item)
                {
                    InsertItem(pos, item.SetTarget(this));
                };
                _inputs.onItemRemoved = delegate(int pos, IMidiSource item)
                {
                    item.ClearTarget();
                    RemoveItem(pos);
                };
            }
            _inputs.onItemMoved = (from, to) => MoveItem(from, to);
        }

        private bool _executeMidiInputs = true;
        public bool ExecuteMidiInputs
        {
            get
            {
                return _executeMidiInputs;
            }
            set
            {
                _executeMidiInputs = value;
            }
        }

        protected override void OnExecutionGroupChanged()
        {
            base.OnExecutionGroupChanged();

            // Only buffered mode has buffers to regroup; _bufferMap is null otherwise.
            if (_bufferMap != null)
            {
                foreach (var buffer in _bufferMap)
                {
                    buffer.Value.Group = Group;
                }
            }
        }

        protected override void OnWillStart(CoreEngine engine)
        {
            if (_bufferMap != null)
            {
                // Buffered events are dropped before the base start runs.
                _bufferMap.Values.ForEach(x => x.DiscardEvents());
            }

            base.OnWillStart(engine);
        }

        private enum InvokeID
        {
            AsIMidiSource = 0,
            AsIMidiTarget = 1,
            ReadActivity = 2,
            SetChannelMask = 3,
        }

        private ObservableList<IMidiSource> _inputs = new ObservableList<IMidiSource>();
        public ObservableList<IMidiSource> Inputs
        {
            get
            {
                return _inputs;
            }
        }

        #region IMidiSource Members

        private object _midiTarget;
        nint IMidiSource.SetTarget(object target)
        {
            _midiTarget = target;
            return Invoke(InvokeID.AsIMidiSource);
        }

        void IMidiSource.ClearTarget()
        {
            _midiTarget = null;
        }

        #endregion

        #region IMidiTarget members

        nint IMidiTarget.ItfHandle
        {
            get
            {
                return Invoke(InvokeID.AsIMidiTarget);
            }
        }

        #endregion

        #region LED Activity

        private uint _lastTickId;
        private MidiActivityLevel _lastActivity;

        public MidiActivityLevel ReadActivity()
        {
            // Invoke runs only when the (uint) AnimationTime value has changed since the last
            // read; repeated calls within one tick reuse _lastActivity.
            if (_lastTickId != (uint)CoreEngine.AnimationTime)
            {
                _lastActivity = (MidiActivityLevel)Invoke(InvokeID.ReadActivity);
                _lastTickId = (uint)CoreEngine.AnimationTime;
            }

            return _lastActivity;
        }

        #endregion

        /// <summary>
        /// 0xFFFF is only the managed default; the native side learns of a mask only through the
        /// setter.
        /// </summary>
        private uint _channelMask = 0xFFFF;
        public uint ChannelMask
        {
            get
            {
                return _channelMask;
            }
            set
            {
                Invoke(InvokeID.SetChannelMask, _channelMask = value);
            }
        }

        private Dictionary<int, int> _ccValues = new Dictionary<int, int>();
        public void OnInjected(MidiEvent e)
        {
            // The key packs the channel above the controller: channel 2 and controller 7 give
            // (2<<8)|7 = 519.
            if (e.IsController)
                _ccValues[e.Channel << 8 | e.ControllerNumber] = e.ControllerValue;
        }

        public int GetCCValue(int channel, int controller)
        {
            int value;
            // Returns 0 for any pair never seen, the same as a stored 0.
            if (_ccValues.TryGetValue(channel << 8 | controller, out value))
                return value;

            return 0;
        }
    }
}
