/*
 * Checks Trace, TraceCollection, TouchStone and TraceHelper on a fixed three-point axis at 1, 2
 * and 3 GHz. Traces are built from complex S-data through SetSData, which also refreshes the
 * derived views such as DB and Imag. Values between axis points are interpolated, and -1000 marks
 * a value that cannot be given. TouchStone files are written and read back across units, formats,
 * impedances and a decimal-comma culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using DraroVia.Common;
using Xunit;

namespace DraroVia.Tests
{
    public class TraceTests
    {
        static readonly double[] Axis = { 1e9, 2e9, 3e9 };

        static void Near(double[] expected, System.Collections.Generic.IEnumerable<double> actual, int digits)
        {
            Assert.Equal(expected.Select(x => Math.Round(x, digits)).ToArray(), actual.Select(x => Math.Round(x, digits)).ToArray());
        }

        static Trace MakeTrace(SParameterEnum param, params Complex[] data)
        {
            var trace = new Trace { Param = param };
            trace.SetSData(Axis, data);
            return trace;
        }

        static TraceCollection TwoPort(double scale)
        {
            var collection = new TraceCollection();
            foreach (var param in new[] { SParameterEnum.S11, SParameterEnum.S21, SParameterEnum.S12, SParameterEnum.S22 })
                collection.Traces.Add(MakeTrace(param, new Complex(scale * (int)param, 0.1), new Complex(0.5, -0.25 * (int)param), new Complex(-0.125, 0)));
            return collection;
        }

        [Fact]
        public void TouchStoneWritesAndReadsTwoPortCollection()
        {
            var path = Workbooks.TempPath("dut.s2p");
            var written = TwoPort(0.1);
            Assert.True(written.Write2TouchStone(path));

            Assert.True(TraceCollection.LoadFromTouchStone(path, out var read));
            Assert.Equal(Axis, read.AxisX);
            foreach (var trace in written.Traces)
                Near(trace.SData, read.GetTrace(trace.Param).SData, 6);

            Assert.True(TouchStone.Read(path, out var touchStone));
            Assert.Equal(2u, touchStone.PortCount);
            Assert.Equal(3u, touchStone.Points);
            var s21 = written.GetTrace(SParameterEnum.S21);
            // S21 is fetched with indices (2, 1), and GetDB gives the same dB values as the
            // trace's DB.
            Near(s21.SData, touchStone.GetSData(2, 1), 6);
            Near(s21.DB, touchStone.GetDB(2, 1), 6);
            Assert.Null(touchStone.GetY(3, 1));

            var renamed = Path.ChangeExtension(path, ".txt");
            File.Copy(path, renamed);
            // The same content under a .txt extension is rejected by both readers, so the
            // extension itself is checked.
            Assert.False(TouchStone.Read(renamed, out _));
            Assert.False(TraceCollection.LoadFromTouchStone(renamed, out _));
        }

        [Fact]
        public void TouchStoneReadsUnitsAndFormats()
        {
            var db = Workbooks.TempPath("a.s1p");
            // The option line sets GHz, S-parameters, dB-angle format and 50 ohm. -6.0205999 dB is
            // magnitude 0.5, so at 90 degrees the first point is 0 + 0.5j. 0 dB at 180 degrees is
            // -1, and the blank line is skipped.
            File.WriteAllLines(db, new[] { "! measured", "# GHz S DB R 50", "1 -6.0205999 90", "", "2 0 180" });
            Assert.True(TouchStone.Read(db, out var data));
            Assert.Equal(new[] { 1e9, 2e9 }, data.X);
            Assert.Equal(new[] { " measured" }, data.Comments);
            Assert.Equal(0, data.GetY(1, 1)[0].Real, 6);
            Assert.Equal(0.5, data.GetY(1, 1)[0].Imaginary, 6);
            Assert.Equal(-1, data.GetY(1, 1)[1].Real, 6);

            // A locale that writes a decimal comma reads and writes the same files.
            var copy = Workbooks.TempPath("d.s1p");
            var culture = CultureInfo.CurrentCulture;
            // In de-DE the decimal separator is a comma. The copy written here still reads back as
            // 0.5 under the restored culture, so reading and writing don't follow the current
            // culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(TouchStone.Read(db, out data));
                Assert.Equal(0.5, data.GetY(1, 1)[0].Imaginary, 6);
                Assert.True(TouchStone.Write(copy, data));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.True(TouchStone.Read(copy, out data));
            Assert.Equal(0.5, data.GetY(1, 1)[0].Imaginary, 6);

            // Ports above 9 keep their own entries.
            var manyPorts = new TouchStone();
            manyPorts.SetPoints(1);
            manyPorts.SetPortCount(11);
            // With 11 ports, (1, 11) and (11, 1) would both read '111' if their digits were simply
            // joined; instead they get separate arrays.
            Assert.NotSame(manyPorts.GetY(1, 11), manyPorts.GetY(11, 1));
            Assert.True(TraceCollection.LoadFromTouchStone(db, out var oneport));
            Assert.Equal(SParameterEnum.S11, oneport.Traces.Single().Param);
            Assert.Equal(0.5, oneport.Traces[0].Imag[0], 6);

            var ma = Workbooks.TempPath("b.S01P");
            // The extension check ignores case and accepts '01' as the port count. kHz,
            // Y-parameters, magnitude-angle and 75 ohm turn '1 2 180' into x = 1e3 and a value of
            // -2.
            File.WriteAllLines(ma, new[] { "#  kHz  Y  MA  R  75", "1 2 180" });
            Assert.True(TouchStone.Read(ma, out data));
            Assert.Equal(TouchStoneParameter.Y, data.Parameter);
            Assert.Equal(75, data.ReferenceImpedance);
            Assert.Equal(1e3, data.X.Single());
            Assert.Equal(-2, data.GetY(1, 1)[0].Real, 6);

            // Data before the option line, a bad format and a short row all fail the read.
            var bad = Workbooks.TempPath("c.s1p");
            // In order: data before the option line, an unknown format 'XY', and a real-imaginary
            // row missing its imaginary part.
            foreach (var lines in new[] { new[] { "1 2 3", "# Hz S RI" }, new[] { "# Hz S XY R 50", "1 2 3" }, new[] { "# Hz S RI R 50", "1 2" } })
            {
                File.WriteAllLines(bad, lines);
                Assert.False(TouchStone.Read(bad, out _));
            }
        }

        [Fact]
        public void TraceGivesValuesAtAndBetweenPoints()
        {
            // Points 1, 0.1 and 0.01j have magnitudes 1, 0.1 and 0.01, which are 0, -20 and -40
            // dB.
            var trace = MakeTrace(SParameterEnum.S21, 1, 0.1, new Complex(0, 0.01));
            Near(new[] { 0.0, -20, -40 }, trace.DB, 9);
            Assert.Equal(new[] { 0, 0, 0.01 }, trace.Imag);
            Assert.Equal(3u, trace.Points);
            Assert.Equal(1e9, trace.StepX);

            // Between points each format is interpolated on its own values.
            Assert.Equal(-10, trace.GetData(SParameterFormatEnum.MLOG, 1.5e9), 9);
            Assert.Equal(0.005, trace.GetData(SParameterFormatEnum.IMAG, 2.5e9), 9);
            Assert.Equal(-20, trace.GetData(SParameterFormatEnum.MLOG, 2e9));
            Assert.Equal(-1000, trace.GetData(SParameterFormatEnum.MLOG, 0.5e9));
            Assert.Equal(-1000, trace.GetData(SParameterFormatEnum.MLOG, 4e9));
            Assert.Equal(-1000, trace.GetData(SParameterFormatEnum.PHAS, 2e9));

            // A range gives its interpolated start and stop plus the samples between them: 1.5, 2
            // and 2.5 GHz give -10, -20 and -30. A stop past the axis end makes the range empty.
            Near(new[] { -10.0, -20, -30 }, trace.GetData(SParameterFormatEnum.MLOG, 1.5e9, 2.5e9), 9);
            Near(new[] { 0.0, -20 }, trace.GetData(SParameterFormatEnum.MLOG, 1e9, 2e9), 9);
            Assert.Empty(trace.GetData(SParameterFormatEnum.MLOG, 1e9, 5e9));

            // GetTracePoint interpolates the complex data instead: halfway between 0.1 and 0.01j
            // is 0.05 + 0.005j. Its dB is about -25.98, not the -30 that MLOG interpolation gives
            // at the same x.
            var point = trace.GetTracePoint(2.5e9);
            Assert.Equal(0.05, point.Real, 12);
            Assert.Equal(0.005, point.Imag, 12);
            Assert.Equal(point.DB, point.GetData(SParameterFormatEnum.MLOG));
            Assert.Null(trace.GetTracePoint(3.5e9));
            // The interpolated start at 1.5 GHz comes first, then the samples at 2 and 3 GHz; its
            // real part is (1 + 0.1) / 2 = 0.55.
            var points = trace.GetTracePoints(1.5e9, 3e9).ToArray();
            Assert.Equal(new[] { 1.5e9, 2e9, 3e9 }, points.Select(x => x.X).ToArray());
            Assert.Equal(0.55, points[0].Real, 9);

            var collection = new TraceCollection();
            collection.Traces.Add(trace);
            Assert.Equal(-10, collection.GetTraceData(SParameterEnum.S21, SParameterFormatEnum.MLOG, 1.5e9), 9);
            Assert.Equal(-1000, collection.GetTraceData(SParameterEnum.S11, SParameterFormatEnum.MLOG, 1.5e9));

            // New data or none drops the cached views.
            trace.SetSData(Axis, new Complex[] { 2, 2, 2 });
            // 20 log10(2) = 6.0206, so DB was recomputed from the new data instead of read from
            // the old cache.
            Assert.Equal(6.0206, trace.GetData(SParameterFormatEnum.MLOG, 1e9), 4);
            Assert.Equal(new double[3], trace.Imag);
            trace.SetSData(Axis, new double[0]);
            Assert.True(trace.IsEmpty);
            Assert.Empty(trace.DB);
        }

        [Fact]
        public void TraceHelperDividesSelectedTraces()
        {
            var data = new TraceCollection();
            data.Traces.Add(MakeTrace(SParameterEnum.S21, new Complex(2, 2), 4, 1));
            data.Traces.Add(MakeTrace(SParameterEnum.S11, 1, 1, 1));
            var cal = new TraceCollection();
            cal.Traces.Add(MakeTrace(SParameterEnum.S21, new Complex(1, 1), 2, 0.5));
            cal.Traces.Add(MakeTrace(SParameterEnum.S11, 2, 2, 2));

            // In T2 mode, S21 is divided by the calibration: (2+2j)/(1+1j) = 2, 4/2 = 2 and 1/0.5
            // = 2, while S11 stays at 1. The result is a new collection, and data keeps 2+2j.
            var result = TraceHelper.CalculteData(data, cal, DateCalMode.T2);
            Assert.Equal(new Complex[] { 2, 2, 2 }, result.GetTrace(SParameterEnum.S21).Data);
            Assert.Equal(new Complex[] { 1, 1, 1 }, result.GetTrace(SParameterEnum.S11).Data);
            Assert.Equal(new Complex(2, 2), data.GetTrace(SParameterEnum.S21).Data[0]);

            result = TraceHelper.CalculteData(data, cal, DateCalMode.T12);
            // T12 divides S11 as well: 1/2 = 0.5 at every point.
            Assert.Equal(new Complex[] { 0.5, 0.5, 0.5 }, result.GetTrace(SParameterEnum.S11).Data);

            // With mode None, or once cal lacks S11, the same data instance comes back unchanged,
            // even in T2 mode.
            Assert.Same(data, TraceHelper.CalculteData(data, cal, DateCalMode.None));
            cal.Traces.RemoveAt(1);
            Assert.Same(data, TraceHelper.CalculteData(data, cal, DateCalMode.T2));
        }
    }
}
