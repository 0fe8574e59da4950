namespace Obvolio.Utils
{
    /// <summary>
    /// A span of the transport between two positions, each musical or real-time, written
    /// "start-end" (e.g. "5.1.00-9.1.00" or "0:30.000-1:00.000"). The positions are fields so
    /// they can be parsed into directly.
    /// </summary>
    public class TransportRange
    {
        public TransportRange()
        {
        }

        public TransportPosition StartPosition;
        public TransportPosition EndPosition;

        /// <summary>
        /// Splits at the first '-' (not a leading sign of the start) where both sides parse
        /// </summary>
        public static bool TryParse(string str, out TransportRange range)
        {
            range = null;
            if (string.IsNullOrWhiteSpace(str))
                return false;

            str = str.Trim();
            for (int i = str.IndexOf('-', 1); i > 0; i = str.IndexOf('-', i + 1))
            {
                if (TransportPosition.TryParse(str.Substring(0, i).Trim(), out var start) &&
                    TransportPosition.TryParse(str.Substring(i + 1).Trim(), out var end))
                {
                    range = new TransportRange() { StartPosition = start, EndPosition = end };
                    return true;
                }
            }
            return false;
        }

        public override string ToString()
        {
            return StartPosition.ToString() + "-" + EndPosition.ToString();
        }
    }
}
