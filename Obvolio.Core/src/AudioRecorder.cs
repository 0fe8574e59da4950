/*
 * Wraps an engine recorder with an ordered list of input hooks. Hooks added to Inputs get this
 * recorder as Owner and are inserted into the engine at the same position. Removed hooks lose
 * their owner, and moves are mirrored. Folder, format, sample format and noise threshold setters
 * store the value and forward it, so their initial values are local only.
 */
using System;
using Obvolio.Utils;

namespace Obvolio.Core
{
    public class AudioRecorder : RecorderBase
    {
        enum InvokeID
        {
            SetSampleFormat,
            SetNoiseThreshold,
            SetTargetFolder,
            SetFormat
        }

        public AudioRecorder() : base(Interop.Construct(ObjectID.AudioRecorder, IntPtr.Zero))
        {
            _inputs.onItemAdded = (pos, item) => { item.Owner = this; InsertItem(pos, item.Handle); };
            _inputs.onItemRemoved = (pos, item) => { item.Owner = null; RemoveItem(pos); };
            _inputs.onItemMoved = (from, to) => MoveItem(from, to);
        }

        ObservableList<AudioRecorderHook> _inputs = new ObservableList<AudioRecorderHook>();
        public ObservableList<AudioRecorderHook> Inputs
        {
            get { return _inputs; }
        }

        string _targetFolder;
        public string TargetFolder
        {
            get { return _targetFolder; }
            set
            {
                _targetFolder = value;
                Invoke((int)InvokeID.SetTargetFolder, _targetFolder);
            }
        }

        SampleType _sampleFormat = SampleType.Int16LSB;
        public SampleType SampleFormat
        {
            get { return _sampleFormat; }
            set
            {
                // The range check relies on enum order: only values from Int16LSB through Float32
                // are accepted. A rejected value throws before anything is stored or sent.
                if (value < SampleType.Int16LSB || value > SampleType.Float32)
                    throw new ArgumentException("Unsupported sample format");

                _sampleFormat = value;
                Invoke((int)InvokeID.SetSampleFormat, (int)value);
            }
        }

        float _noiseThreshold = 0.01f;
        public float NoiseThreshold
        {
            get { return _noiseThreshold; }
            set
            {
                _noiseThreshold = value;
                Invoke((int)InvokeID.SetNoiseThreshold, value);
            }
        }

        WaveWriterFormat _format;
        public WaveWriterFormat WaveFormat
        {
            get => _format;
            set
            {
                _format = value;
                Invoke((int)InvokeID.SetFormat, (int)value);
            }
        }
    }
}
