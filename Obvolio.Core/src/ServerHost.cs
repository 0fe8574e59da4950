/*
 * Manages a native server connection: Start opens it once, and Write and Read exchange text while
 * it is started. A native failure in start, write or read throws InvalidOperationException, and
 * write and read failures also mark the host stopped so it can be started again.
 */
namespace Obvolio.Core
{
    using System;
    using Obvolio.Utils;

    public class ServerHost : InteropObject
    {
        enum InvokeID
        {
            Start,
            Stop,
            Write,
            Wait,
            Read
        }

        bool _started;

        public ServerHost() : base(Interop.Construct(ObjectID.ServerHost))
        {
            _started = false;
        }

        public bool IsStarted
        {
            get
            {
                return _started;
            }
        }

        /// <summary>
        /// Throws if already started or if native Start returns zero; _started is set only after
        /// success.
        /// </summary>
        public void Start(string target)
        {
            if (_started)
                throw new InvalidOperationException("Server already started");

            // Start server
            if (Invoke((int)InvokeID.Start, target) == IntPtr.Zero)
            {
                throw new InvalidOperationException("Failed to start server");
            }

            _started = true;

        }

        public void Stop()
        {
            if (!_started)
                return;

            Invoke((int)InvokeID.Stop);
            _started = false;
        }

        private void CheckStarted()
        {
            if (!_started)
                throw new InvalidOperationException("Server not started");
        }


        public void Write(string str)
        {
            CheckStarted();
            if (Invoke((int)InvokeID.Write, str) == IntPtr.Zero)
            {
                _started = false;
                throw new InvalidOperationException("Failed to send command to server");
            }
        }

        public void WriteLine(string str)
        {
            Write(str + "\n");
        }

        /// <summary>
        /// Blocks in native Wait before fetching the string; only a zero result from Wait counts as
        /// failure.
        /// </summary>
        public string Read()
        {
            var ret = Invoke((int)InvokeID.Wait);
            if (ret == IntPtr.Zero)
            {
                _started = false;
                throw new InvalidOperationException("Error reading from server");
            }
            return GetString((int)InvokeID.Read, 0);
        }
    }
}
