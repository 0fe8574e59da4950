/*
 * Controls a native buffer-sync test driver. Its properties set the input and output files, the
 * two buffer sizes, the output sample rate and delay, and 64-bit audio. Start, Stop and the two
 * Drive methods run it. Each setter passes an assignment expression as the Invoke argument, so the
 * field is stored and the same value is sent in one step. DriveInput and DriveOutput skip Invoke
 * and call the exported BufferSyncTestDriver_Drive directly with this object's Handle, a flag that
 * chooses input or output, and a timestamp.
 */
using System;
using System.Runtime.InteropServices;

namespace Obvolio.Core
{
    public class BufferSyncTestDriver : InteropObject
    {
        /// <summary>
        /// This is a direct entry point into the native library, so it is not routed through the
        /// InvokeID table. The bool argument selects which side is driven.
        /// </summary>
        [DllImport("ObvolioCore", EntryPoint = "BufferSyncTestDriver_Drive")]
        static extern void Drive(IntPtr handle, bool input, long timeStamp);

        public BufferSyncTestDriver() : base(Interop.Construct(ObjectID.BufferSyncTestDriver, System.IntPtr.Zero))
        {
        }

        enum InvokeID
        {
            SetInputFile,
            SetOutputFile,
            Start,
            Stop,
            SetInputBufferSize,
            SetOutputBufferSize,
            SetOutputSampleRate,
            SetOutputDelay,
            Set64BitAudio,
        }

        string _inputFile;
        public string InputFile
        {
            get { return _inputFile; }
            set { Invoke((int)InvokeID.SetInputFile, _inputFile = value); }
        }

        string _outputFile;
        public string OutputFile
        {
            get { return _outputFile; }
            set { Invoke((int)InvokeID.SetOutputFile, _outputFile = value); }
        }

        /// <summary>
        /// These initial values exist only in the managed fields. The native object receives a
        /// value only when a setter runs.
        /// </summary>
        int _inputBufferSize = 256;
        public int InputBufferSize
        {
            get { return _inputBufferSize; }
            set { Invoke((int)InvokeID.SetInputBufferSize, _inputBufferSize = value); }
        }

        int _outputBufferSize = 256;
        public int OutputBufferSize
        {
            get { return _outputBufferSize; }
            set { Invoke((int)InvokeID.SetOutputBufferSize, _outputBufferSize = value); }
        }

        int _outputSampleRate = 44100;
        public int OutputSampleRate
        {
            get { return _outputSampleRate; }
            set { Invoke((int)InvokeID.SetOutputSampleRate, _outputSampleRate = value); }
        }

        int _outputDelay_ms = 0;
        public int OutputDelay_ms
        {
            get { return _outputDelay_ms; }
            set { Invoke((int)InvokeID.SetOutputDelay, _outputDelay_ms = value); }
        }

        bool _audio64 = false;
        public bool Audio64
        {
            get { return _audio64; }
            set { Invoke((int)InvokeID.Set64BitAudio, _audio64 = value); }
        }

        public void Start()
        {
            Invoke((int)InvokeID.Start);
        }

        public void Stop()
        {
            Invoke((int)InvokeID.Stop);
        }

        public void DriveInput(long timeStamp)
        {
            Drive(Handle, true, timeStamp);
        }

        public void DriveOutput(long timeStamp)
        {
            Drive(Handle, false, timeStamp);
        }
    }
}
