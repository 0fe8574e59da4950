/*
 * A knob for gain whose value is a scalar, shown and typed as decibels, with a home value of 1.
 * Its position mapping is piecewise. Scalars 0 to 1 fill the first three quarters of travel
 * linearly, and 1 up to the scalar for +14 dB fills the last quarter.
 */
using Topten.GuiKit;

namespace Obvolio
{
    /// <summary>
    /// A knob control for specifying decibel values
    /// </summary>
    public class DbKnob : Knob
    {
        public DbKnob()
            : base()
        {
            SizePopupToFitString = Translation.T("+14.0 dB");
            HomeValue = 1;
            Title = "Gain:";
            FormatValue = (v) => string.Format("{0}", Decibel.Format(Decibel.FromScalar(v), "-∞"));
            ParseValue = (str) => Decibel.ToScalar(double.Parse(str));
            ValueToPosition = (v) =>
            {
                // For example, 0.5 maps to 0.375, 1 maps to 0.75, and the +14 dB scalar maps to
                // 1.0.
                if (v < 1)
                {
                    // Made up to match PositionToValue
                    return v * (3f / 4f);
                }
                else
                    return 3f / 4f + ((1 / 4f) * (v - 1) / (Decibel.ToScalar(14) - 1));
            };
            PositionToValue = (v) =>
            {
                // This inverts ValueToPosition piece by piece, so 0.375 maps back to 0.5 and 0.75
                // maps back to 1.
                if (v < 3f / 4f)
                    return v / (3 / 4f);             // made up, good enough
                else
                    return (1 + (v - 3f / 4f) / (1f / 4f) * (Decibel.ToScalar(14) - 1));
            };
        }
    }
}
