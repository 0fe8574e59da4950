/*
 * A managed mirror of a native curve that maps an input range to an output range with a selectable
 * shape. Each setter stores the value in a field and sends it to the native object. The Json
 * attributes name the properties for JSON encoding. CalculatePoint asks the native object for the
 * mapped value, so its result comes from native state rather than from the managed fields. The
 * static helpers supply display names and map each kind to its inverse.
 */
using System;
using Topten.JsonKit;

namespace Obvolio.Core
{
    public class Curve : InteropObject
    {
        enum InvokeID
        {
            SetInputMin,
            SetInputMax,
            SetOutputMin,
            SetOutputMax,
            SetCurveKind,
            SetCurveAmount,
            CalculatePoint,
        }

        public Curve() : base (Interop.Construct(ObjectID.Curve, System.IntPtr.Zero))
        {
        }

        double _inputMin;
        [Json("inputMin")]
        public double InputMin
        {
            get { return _inputMin; }
            set { Invoke((int)InvokeID.SetInputMin, _inputMin=value); }
        }

        /// <summary>
        /// Both ranges default to 0 to 127 on the managed side. The constructor sends none of these
        /// defaults to the native object.
        /// </summary>
        double _inputMax = 127;
        [Json("inputMax")]
        public double InputMax
        {
            get { return _inputMax; }
            set { Invoke((int)InvokeID.SetInputMax, _inputMax=value); }
        }

        double _outputMin;
        [Json("outputMin")]
        public double OutputMin
        {
            get { return _outputMin; }
            set { Invoke((int)InvokeID.SetOutputMin, _outputMin = value); }
        }

        double _outputMax = 127;
        [Json("outputMax")]
        public double OutputMax
        {
            get { return _outputMax; }
            set { Invoke((int)InvokeID.SetOutputMax, _outputMax = value); }
        }

        CurveKind _curveKind;
        [Json("curveKind")]
        public CurveKind CurveKind
        {
            get { return _curveKind; }
            set { Invoke((int)InvokeID.SetCurveKind, (int)(_curveKind = value)); }
        }

        double _curveAmount;
        [Json("curveAmount")]
        public double CurveAmount
        {
            get { return _curveAmount; }
            set { Invoke((int)InvokeID.SetCurveAmount, _curveAmount = value); }
        }

        public double CalculatePoint(double x)
        {
            // x is sent to the native object, and its double result is returned.
            return ConvertDouble((int)InvokeID.CalculatePoint, x);
        }

        /// <summary>
        /// Compares all six settings with exact floating-point equality. other must not be null.
        /// </summary>
        public bool IsEqual(Curve other)
        {
            return other.InputMin == InputMin &&
                   other.InputMax == InputMax &&
                   other.OutputMin == OutputMin &&
                   other.OutputMax == OutputMax &&
                   other.CurveAmount == CurveAmount &&
                   other.CurveKind == CurveKind;
        }

        /// <summary>
        /// Creates a new native curve and copies each setting through its setters, so the clone's
        /// native object receives all six values.
        /// </summary>
        public Curve Clone()
        {
            return new Curve()
            {
                InputMin = this.InputMin,
                InputMax = this.InputMax,
                OutputMin = this.OutputMin,
                OutputMax = this.OutputMax,
                CurveAmount = this.CurveAmount,
                CurveKind = this.CurveKind
            }; 
        }

        /// <summary>
        /// Kinds not listed here produce "??" instead of throwing.
        /// </summary>
        public static String FormatCurveKind(CurveKind kind)
        {
            switch (kind)
            {
                case CurveKind.None:
                    return Translation.T("None");
                case CurveKind.ExpandCompress:
                    return Translation.T("Curve");

                case CurveKind.Enhance:
                    return Translation.T("Enhance");

                case CurveKind.InverseExpandCompress:
                    return Translation.T("Curve (Inverse)");

                case CurveKind.InverseEnhance:
                    return Translation.T("Enhance (Inverse)");

                case CurveKind.Select:
                    return Translation.T("Select");

                case CurveKind.InverseSelect:
                    return Translation.T("Select (Inverse)");
            }

            return "??";
        }

        /// <summary>
        /// Swaps each kind with its inverse. None and any unlisted kind come back unchanged, so
        /// applying this twice returns the original kind.
        /// </summary>
        public static CurveKind InverseCurveKind(CurveKind curveKind)
        {
            switch (curveKind)
            {
                case CurveKind.ExpandCompress:
                    return CurveKind.InverseExpandCompress;
                case CurveKind.Enhance:
                    return CurveKind.InverseEnhance;
                case CurveKind.InverseExpandCompress:
                    return CurveKind.ExpandCompress;
                case CurveKind.InverseEnhance:
                    return CurveKind.Enhance;
                case CurveKind.Select:
                    return CurveKind.InverseSelect;
                case CurveKind.InverseSelect:
                    return CurveKind.Select;
                default:
                    return curveKind;
            }
        }
    }
}
