using System;
using System.Numerics;

namespace DraroVia
{
    public static class RFExtentions
    {
        /// <summary>
        /// Magnitude in dB, 20·log10(|z|): 0.5 gives about -6.02, 0 gives -infinity.
        /// </summary>
        public static double RI2DB(this Complex value)
        {
            return 20.0 * Math.Log10(value.Magnitude);
        }

        /// <summary>
        /// The y at x on the straight line through (x1, y1) and (x2, y2).
        /// </summary>
        public static double LinearInterpolateY(double x1, double y1, double x2, double y2, double x)
        {
            return y1 + (y2 - y1) * (x - x1) / (x2 - x1);
        }

        /// <summary>
        /// Interpolates the real and imaginary parts each on their own straight line.
        /// </summary>
        public static Complex LinearInterpolateY(double x1, Complex y1, double x2, Complex y2, double x)
        {
            return new Complex(
                LinearInterpolateY(x1, y1.Real, x2, y2.Real, x),
                LinearInterpolateY(x1, y1.Imaginary, x2, y2.Imaginary, x));
        }
    }
}
