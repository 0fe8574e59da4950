namespace Obvolio.Core
{
    using Obvolio.Utils;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Helper class for sysex macros
    /// </summary>
    public static class SysExMacros
    {
        /// <summary>
        /// Parses a bytes string as used by <code>Bytes IDs</code>.
        /// </summary>
        /// <param name="str">The string</param>
        /// <param name="bytes">Returns the parsed buffer</param>
        /// <param name="error">Returns an error message if parsing failed</param>
        /// <returns>Returns true if successful</returns>
        public static bool ParseBytes(string str, out byte[] bytes, out string error)
        {
            // Guard against null wide strings!
            if (str == null)
                str = "";

            string tempErr = null;
            byte[] tempBytes = null;
            // The native side hands its results to this callback, and they are copied out before
            // the call returns. The pointer is only valid during the callback.
            bool success = Interop.ParseBytes(str, (len, ptr, err) =>
            {
                tempErr = err;
                // A zero length gives an empty array, not null. bytes stays null only if the
                // callback never runs.
                tempBytes = new byte[len];
                if (len > 0)
                {
                    Marshal.Copy(ptr, tempBytes, 0, len);
                }
            });

            bytes = tempBytes;
            error = tempErr;
            return success;
        }


        /// <summary>
        /// Expands macros within a string
        /// </summary>
        /// <param name="str">The string to expand</param>
        /// <param name="expanded">Returns the expanded string</param>
        /// <param name="trace">Returns any trace info gathered</param>
        /// <returns></returns>
        public static bool ExpandMacros(string str, out string expanded, out string trace)
        {
            string tempExpanded = null;
            string tempTrace = null;
            // The out values stay null if native code never calls the callback.
            bool success = Interop.ExpandMacros(str, (string a, string b) =>
            {
                tempExpanded = a;
                tempTrace = b;
            });

            expanded = tempExpanded;
            trace = tempTrace;
            return success;
        }
    }



    /// <summary>
    /// Wrapper for a native sysex pattern object
    /// </summary>
    public class CoreSysexPattern : InteropObject
    {
        enum InvokeID
        {
            SetCode = 0
        }

        /// <summary>
        /// Construct a new core sysex pattern from a Utils pattern object
        /// </summary>
        /// <param name="pattern"></param>
        public CoreSysexPattern(Obvolio.Utils.SysexPattern pattern) : base(Interop.Construct(ObjectID.SysexPattern))
        {
            // The pattern's code is copied to the native object once; later changes to the pattern
            // do not reach it.
            SetByteArray((int)InvokeID.SetCode, pattern.Code);
        }
    }
}
