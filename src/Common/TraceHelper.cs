/*
 * Divides measured traces point by point by matching calibration traces. CalculteData builds a new
 * collection from the input. For each digit 1 to 4 found in the mode's name, it divides every S11,
 * S21, S12 or S22 trace, respectively, by the first calibration trace with that parameter. The
 * input is returned as is when the mode is None, either collection is null, the point or trace
 * counts differ, or any step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DraroVia.Common
{
    public static class TraceHelper
    {
        public static TraceCollection CalculteData(TraceCollection data, TraceCollection caldata, DateCalMode mode)
        {
            if (mode == DateCalMode.None || caldata == null || data == null ||
                data.Points != caldata.Points || data.Traces.Count != caldata.Traces.Count)
                return data;
            var nd = new TraceCollection(data);
            // Digits come from the enum member name, so T23 divides the S21 and S12 traces, while
            // T14 divides S11 and S22.
            var strMode = mode.ToString();

            try
            {
                if (strMode.Contains("1"))
                    CalculteTraces(nd, caldata, SParameterEnum.S11);
                if (strMode.Contains("2"))
                    CalculteTraces(nd, caldata, SParameterEnum.S21);
                if (strMode.Contains("3"))
                    CalculteTraces(nd, caldata, SParameterEnum.S12);
                if (strMode.Contains("4"))
                    CalculteTraces(nd, caldata, SParameterEnum.S22);
            }
            catch
            {
                return data;
            }
            return nd;
        }

        private static void CalculteTraces(TraceCollection data, TraceCollection caldata, SParameterEnum sp)
        {
            // Every data trace with this parameter uses the same first matching calibration trace;
            // if either side has none, nothing changes.
            var s1 = data.Traces.Where(x => x.Param == sp);
            var c1 = caldata.Traces.FirstOrDefault(x => x.Param == sp);

            if (s1.Any() && c1 != null)
            {
                foreach (var t in s1)
                {
                    var s21 = t;
                    CalculteTrace(c1, ref s21);
                }
            }
        }

        private static void CalculteTrace(Trace cal, ref Trace souce)
        {
            var comps = new List<Complex>();
            // Iterates over the calibration trace's point count and divides as complex numbers;
            // for example, (2+2i) / (1+1i) = 2.
            for (var i = 0; i < cal.Points; i++)
            {
                var cc = cal.Data[i];
                var s21 = souce.Data[i];
                s21 = s21 / cc;
                comps.Add(s21);
            }
            // Replaces the trace's values while keeping its original X axis.
            souce.SetSData(souce.AxisX, comps.ToArray());
        }
    }
}
