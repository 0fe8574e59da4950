/*
 * Wraps a native recorder controller node. It mirrors its Recorders list to the native side,
 * forwards auto-record and recording commands through Invoke, and turns native state-change
 * callbacks into RecordingStarted or RecordingStopped. Buffer size and sample rate captured in
 * OnWillStart convert the native recorded-cycle count into seconds.
 */
namespace Obvolio.Core
{
    using System;
    using Obvolio.Utils;

    public partial class RecorderController : ExecutionNode
    {
        enum InvokeID
        {
            SetAutoRecordTimeout,
            SetAutoRecordArmed,
            StartRecording,
            StopRecording,
            SaveRecording,
            DiscardRecording,
            GetRecordedCycles,
            GetIsRecording,
            SetOnStateChange,
        }

        int _bufferSize;
        int _sampleRate;
        Action _onStateChange;
        bool _autoRecordArmed;

        public RecorderController() : base(Interop.Construct(ObjectID.RecorderController))
        {
            // Each list change is passed on with its position, and recorders get Controller set on
            // add and cleared on removal, so both lists keep the same order.
            _recorders.onItemAdded = (pos, item)=>
            {
                item.Controller = this;
                InsertItem(pos, item.Handle);
            };
            _recorders.onItemRemoved = (pos, item) =>
            {
                item.Controller = null;
                RemoveItem(pos);
            };
            _recorders.onItemMoved = (from, to) =>
            {
                MoveItem(from, to);
            };

            // Kept in a field so the delegate handed to native stays reachable as long as this
            // controller.
            _onStateChange = OnStateChange;
            Invoke((int)InvokeID.SetOnStateChange, _onStateChange);
        }

        ObservableList<RecorderBase> _recorders = new ObservableList<RecorderBase>();
        public ObservableList<RecorderBase> Recorders
        {
            get
            {
                return _recorders;
            }
        }

        protected override void OnWillStart(CoreEngine engine)
        {
            _bufferSize = engine.AudioDriver.ActualBufferSize;
            _sampleRate = engine.AudioDriver.ActualSampleRate;

            base.OnWillStart(engine);
        }

        /// <summary>
        /// Picks the event by reading IsRecording at callback time; no value is passed in by
        /// native.
        /// </summary>
        private void OnStateChange()
        {
            if (IsRecording)
            {
                RecordingStarted?.Invoke();
            }
            else
            {
                RecordingStopped?.Invoke();
            }
        }

        public event Action RecordingStarted;
        public event Action RecordingStopped;

        float _autoRecordTimeout = 5.0f;
        public float AutoRecordTimeout
        {
            get 
            { 
                return _autoRecordTimeout;
            }

            // Seconds are sent as whole milliseconds: 2.5 becomes 2500, and fractions of a
            // millisecond are truncated.
            set
            {
                _autoRecordTimeout = value;
                Invoke((int)InvokeID.SetAutoRecordTimeout, (int)(value*1000));
            }
        }

        public bool AutoRecordArmed
        {
            get 
            { 
                return _autoRecordArmed;
            }

            set
            {
                _autoRecordArmed = value;
                Invoke((int)InvokeID.SetAutoRecordArmed, value);
            }
        }

        /// <summary>
        /// Ignored while the node is not started.
        /// </summary>
        public void StartRecording()
        {
            if (!IsStarted)
                return;

            Invoke((int)InvokeID.StartRecording);
        }

        public void StopRecording()
        {
            if (!IsStarted)
                return;

            Invoke((int)InvokeID.StopRecording);
        }
        
        /// <summary>
        /// Recorded cycles times buffer size over sample rate: 100 cycles of 512 frames at 48000 Hz
        /// give about 1.07 s. It uses the values from the last OnWillStart; before that the sample
        /// rate is 0 and the float division yields infinity or NaN instead of throwing.
        /// </summary>
        public float RecordingLength
        {
            get
            {
                var ptr = Invoke((int)InvokeID.GetRecordedCycles);
                return (float)(ptr.ToInt32() * _bufferSize) / _sampleRate;
            }
        }

        public void SaveRecording(string filename)
        {
            Invoke((int)InvokeID.SaveRecording, filename);
        }

        public void DiscardRecording()
        {
            Invoke((int)InvokeID.DiscardRecording);
        }
    }
}
