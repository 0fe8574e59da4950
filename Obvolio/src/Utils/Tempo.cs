using System.Globalization;

namespace Obvolio.Utils
{
    public static class Tempo
    {
        /// <summary>
        /// Beats per minute with up to two decimals, e.g. "120" or "92.5"
        /// </summary>
        public static string Format(double bpm)
        {
            return bpm.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
