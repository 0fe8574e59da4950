using System;

namespace Obvolio.Core
{
    /// <summary>
    /// Writes the program's log through the engine, which owns the log file (SetLogFileName), its
    /// indentation and the level filter.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// The engine's clock reading when logging started, in milliseconds; log times count from
        /// it.
        /// </summary>
        public static uint BaseTime => Interop.LogBaseTime();

        public static void SetLogFileName(string filename)
        {
            Interop.SetLogFileName(filename);
        }

        public static void SetDebugFlags(DebugFlags flags)
        {
            Interop.SetDebugFlags(flags);
        }

        public static void WriteOSVersion()
        {
            Interop.LogOSVersion();
        }

        /// <summary>
        /// Writes a line at level, if the engine's log level lets it through. The text is used as
        /// is when there are no args, so it may hold braces.
        /// </summary>
        public static void Write(LogLevel level, string format, params object[] args)
        {
            if ((int)level > Interop.GetLogLevel())
                return;
            Interop.Interop_WriteLogLineRaw((int)level, args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        public static void WriteLine(string format, params object[] args)
        {
            Write(LogLevel.Info, format, args);
        }

        public static void WriteError(string format, params object[] args)
        {
            Write(LogLevel.Error, format, args);
        }

        /// <summary>
        /// Writes message and the exception, with its stack, as an error.
        /// </summary>
        public static void Exception(string message, Exception x)
        {
            Write(LogLevel.Error, "{0} - {1}", message, x);
        }

        /// <summary>
        /// Indents the following lines one step until the result is disposed (or Unindent is
        /// called).
        /// </summary>
        public static IDisposable Indent()
        {
            Interop.IndentLog();
            return new Unindenter();
        }

        public static void Unindent()
        {
            Interop.UnindentLog();
        }

        class Unindenter : IDisposable
        {
            bool _disposed;

            public void Dispose()
            {
                // A second Dispose must not unindent again.
                if (_disposed)
                    return;
                _disposed = true;
                Unindent();
            }
        }
    }
}
