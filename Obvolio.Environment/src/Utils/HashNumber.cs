using System.Globalization;

namespace Obvolio.Utils
{
    /// <summary>
    /// Parses channel references written as a hash and a zero-based number ("#3"), the form that
    /// ObjectIndex.Format and the port builders write into AssignedChannel.
    /// </summary>
    public static class HashNumber
    {
        /// <summary>
        /// "#3" gives 3. Anything else (null, no hash, no number, a sign) gives -1.
        /// </summary>
        public static int Parse(string str)
        {
            if (str == null)
                return -1;

            str = str.Trim();
            if (!str.StartsWith("#"))
                return -1;

            int value;
            if (!int.TryParse(str.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out value))
                return -1;

            return value;
        }
    }
}
