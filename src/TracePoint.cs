/*
 * One sample of a trace: an X position and a complex value, read as the real part, the imaginary
 * part, or dB through RI2DB.
 */
using System;
using System.Numerics;

namespace DraroVia
{
    public class TracePoint
    {
        public TracePoint()
        {
        }

        public TracePoint(Double x, Complex y)
        {
            this.X = x;
            this.Data = y;
        }

        public Double X { get; set; }
        public Complex Data { get; set; }

        public Double DB
        {
            get
            {
                return Data.RI2DB();
            }
        }

        public Double Real
        {
            get
            {
                return Data.Real;
            }
        }

        public Double Imag
        {
            get
            {
                return Data.Imaginary;
            }
        }

        /// <summary>
        /// Picks the view for a display format: MLOG gives dB, REAL and IMAG the parts, and any
        /// other format returns -1000.0.
        /// </summary>
        public Double GetData(SParameterFormatEnum format)
        {
            switch (format)
            {
                case SParameterFormatEnum.MLOG:
                    return this.DB;
                case SParameterFormatEnum.REAL:
                    return this.Real;
                case SParameterFormatEnum.IMAG:
                    return this.Imag;
                default:
                    return -1000.0;
            }
        }
    }
}
