namespace Obvolio
{
    /// <summary>
    /// Holds the result of measuring a variable
    /// </summary>
    public struct VariableRange
    {
        // Constructor
        public VariableRange(float min, float max)
        {
            // Stored as given, with no check that min is at most max.
            Min = min;
            Max = max;
        }

        /// <summary>
        /// Placeholder for empty ranges
        /// </summary>
        public static VariableRange None = new VariableRange(0, 0);

        /// <summary>
        /// Check if this is an empty measurement
        /// </summary>
        public bool IsNone
        {
            get
            {
                // A real measurement of exactly zero at both ends also counts as empty, and
                // negative zero compares equal to zero.
                return Min == 0 && Max == 0;
            }
        }

        /// <summary>
        /// Minimum value
        /// </summary>
        public float Min;

        /// <summary>
        /// Maximum value
        /// </summary>
        public float Max;
    }
}
