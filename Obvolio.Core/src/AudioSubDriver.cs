/*
 * Wraps a native audio sub-driver object created through Interop.Construct and forwards each
 * setting to it. Every setter first stores the value in a managed field and then calls Invoke with
 * the matching InvokeID. The getters return the last value set here and do not query the native
 * side. The class neither checks values nor enforces any order of calls.
 */
using System;

namespace Obvolio.Core
{
    public class AudioSubDriver : InteropObject
    {
        public AudioSubDriver() : base(Interop.Construct(ObjectID.AudioSubDriver, System.IntPtr.Zero))
        {
        }

        /// <summary>
        /// The order of the members fixes the integer id passed to Invoke, so reordering or
        /// inserting members changes the ids sent to the native object.
        /// </summary>
        enum InvokeID
        {
            SetAudioDriver,
            SetSrcQuality,
            SetSampleRate,
            SetBufferSize,
            SetInputDelay,
            SetOutputDelay,
        }

        AudioDriver _driver;
        public AudioDriver Driver
        {
            get { return _driver; }
            set
            {
                _driver = value;
                // A null driver is sent as IntPtr.Zero rather than as a handle.
                Invoke((int)InvokeID.SetAudioDriver, _driver == null ? System.IntPtr.Zero : _driver.Handle);
            }
        }

        SrcQuality _srcQuality = SrcQuality.Good;
        public SrcQuality SrcQuality
        {
            get { return _srcQuality; }
            set
            {
                _srcQuality = value;
                Invoke((int)InvokeID.SetSrcQuality, (int)value);
            }
        }

        /// <summary>
        /// The getter reports -1 until a rate is assigned, because the constructor sends no initial
        /// value to the native object.
        /// </summary>
        int _sampleRate = -1;
        public int SampleRate
        {
            get { return _sampleRate; }
            set
            {
                _sampleRate = value;
                Invoke((int)InvokeID.SetSampleRate, value);
            }
        }


        int _bufferSize = -1;
        public int BufferSize
        {
            get { return _bufferSize; }
            set
            {
                _bufferSize = value;
                Invoke((int)InvokeID.SetBufferSize, value);
            }
        }

        double _inputDelay;
        public double InputDelay
        {
            get { return _inputDelay; }
            set
            {
                _inputDelay = value;
                Invoke((int)InvokeID.SetInputDelay, value);
            }
        }

        double _outputDelay;
        public double OutputDelay
        {
            get { return _outputDelay; }
            set
            {
                _outputDelay = value;
                Invoke((int)InvokeID.SetOutputDelay, value);
            }
        }
    }
}
