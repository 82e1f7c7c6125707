/*
 * Loads, builds and writes Touchstone network-parameter files. Read takes the port count from the
 * .sNp extension, then sends each line to ReadLine. Lines starting with "!" become comments, the
 * "#" option line sets the frequency scale, parameter type and number-format converter, and each
 * data line adds one frequency to X and one complex value to every port-pair list in Y. Create
 * fills the same state from a TraceCollection, Write emits it in Hz with real/imaginary pairs, and
 * ToTraceCollection turns it back into traces. Two-port data runs in the column order 11, 21, 12,
 * 22; every other port count runs row by row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace DraroVia
{
    /// <summary>
    /// In-memory Touchstone network-parameter data. Y maps a "ij" key ("i_j" when a port is above
    /// 9) to one complex value per frequency in X.
    /// </summary>
    public class TouchStone
    {
        /// <summary>
        /// Accepts a path ending in ".s&lt;number&gt;p" in any case, allowing leading zeros but not
        /// a zero count: "amp.s2p" captures "2", "amp.S02P" captures "02", and "amp.s0p" does not
        /// match.
        /// </summary>
        private static Regex TOUCHSTONE_FILE_REGEX = new Regex("^.*\\.s(0*[1-9][0-9]*)p$", RegexOptions.IgnoreCase);
        /// <summary>
        /// These match anywhere in the token and ignore case, so each type or format check is a
        /// substring test.
        /// </summary>
        private static Regex S_REGEX = new Regex("S", RegexOptions.IgnoreCase);
        private static Regex Y_REGEX = new Regex("Y", RegexOptions.IgnoreCase);
        private static Regex Z_REGEX = new Regex("Z", RegexOptions.IgnoreCase);
        private static Regex H_REGEX = new Regex("H", RegexOptions.IgnoreCase);
        private static Regex G_REGEX = new Regex("G", RegexOptions.IgnoreCase);
        private static Regex RI_REGEX = new Regex("RI", RegexOptions.IgnoreCase);
        private static Regex MA_REGEX = new Regex("MA", RegexOptions.IgnoreCase);
        private static Regex DB_REGEX = new Regex("dB", RegexOptions.IgnoreCase);
        /// <summary>
        /// Turns a data line's two numbers into a complex value. Only ParseFormat sets it, so the
        /// option line must come before any data line; otherwise the null converter throws and Read
        /// returns false.
        /// </summary>
        private Func<Double, Double, Complex> Converter = null;

        public TouchStoneParameter Parameter { get; set; } = TouchStoneParameter.S;
        public UInt32 PortCount { get; private set; } = 0;
        public UInt32 Points { get; private set; } = 0;
        public Double ReferenceImpedance { get; set; }= 50.0;
        public String MD5 { get; private set; }
        public String Location { get; private set; }
        public String CustomName { get; set; }
        /// <summary>
        /// S data
        /// </summary>
        public Dictionary<String, List<Complex>> Y { get; } = new Dictionary<string, List<Complex>>();
        public List<Double> X { get; private set; } = new List<Double>();
        public List<String> Comments { get; } = new List<string>();
        /// <summary>
        /// Multiplier from the option line's unit to hertz, applied to each frequency as it is
        /// read.
        /// </summary>
        private Double ScaleX { get; set; } = 0;

        #region RI, MA, dB to Complex number
        private Complex RI2Complex(Double word1, Double word2)
        {
            return new Complex(word1, word2);
        }

        /// <summary>
        /// word1 is the magnitude and word2 the angle in degrees: (2, 90) gives about 0 + 2i.
        /// </summary>
        private Complex MA2Complex(Double word1, Double word2)
        {
            var ReVal = word1 * Math.Cos(word2 * Math.PI / 180.0);
            var ImVal = word1 * Math.Sin(word2 * Math.PI / 180.0);
            return new Complex(ReVal, ImVal);
        }

        /// <summary>
        /// word1 is in decibels and becomes a linear magnitude by 10^(dB/20): (20, 0) gives 10 +
        /// 0i.
        /// </summary>
        private Complex DB2Complex(Double word1, Double word2)
        {
            var ldVal = Math.Pow(10.0, word1 / 20.0);
            return MA2Complex(ldVal, word2);
        }
        #endregion

        /// <summary>
        /// The key of Y for a port pair, e.g. "21" for 2 and 1. With a port above 9 the two are
        /// split by "_", so ports 1 and 11 never share a key with ports 11 and 1.
        /// </summary>
        private static String YKey(long i, long j)
        {
            return i < 10 && j < 10 ? String.Format("{0}{1}", i, j) : String.Format("{0}_{1}", i, j);
        }

        /// <summary>
        /// Does nothing while either count is zero. Otherwise it discards all data and creates one
        /// empty list per port pair, with capacity for the points but no items.
        /// </summary>
        private void Resize(UInt32 ports, UInt32 points)
        {
            if (ports <= 0 || points <= 0)
                return;

            Y.Clear();
            X = new List<Double>((Int32)points);

            for (var i = 1; i <= ports; i++)
            {
                for(var j = 1; j <= ports; j++)
                {
                    Y.Add(YKey(i, j), new List<Complex>((Int32)points));
                }
            }
        }

        /// <summary>
        /// Y is rebuilt only once both counts are non-zero, and the rebuild drops any data already
        /// held. SetPortCount(2) followed by SetPoints(201) leaves four empty lists keyed 11, 12,
        /// 21 and 22.
        /// </summary>
        public void SetPortCount(UInt32 ports)
        {
            PortCount = ports;
            Resize(PortCount, Points);
        }

        public void SetPoints(UInt32 points)
        {
            Points= points;
            Resize(PortCount, Points);
        }

        /// <summary>
        /// Returns the stored list itself, so changes made to it change this object's data; returns
        /// null when the pair has no key.
        /// </summary>
        public List<Complex> GetY(UInt32 input, UInt32 output)
        {
            var key = YKey(input, output);
            if (Y.ContainsKey(key))
                return Y[key];
            else
                return null;
        }

        /// <summary>
        /// Interleaves the values as real, imaginary, real, imaginary, so n points give 2n numbers.
        /// </summary>
        public Double[] GetSData(UInt32 input, UInt32 output)
        {
            var yData = GetY(input, output);
            if (yData == null)
                return null;

            return yData.SelectMany(x =>
            {
                return new double[] { x.Real, x.Imaginary };
            }).ToArray();
        }

        /// <summary>
        /// One RI2DB result per frequency point, in the order of X.
        /// </summary>
        public Double[] GetDB(UInt32 input, UInt32 output)
        {
            var yData = GetY(input, output);
            if (yData == null)
                return null;

            return yData.Select(x =>
            {
                return x.RI2DB();
            }).ToArray();
        }

        /// <summary>
        /// Only trace kinds of the loaded parameter type are produced. The frequency array is built
        /// once and shared by every trace, while each trace gets its own copy of its values and the
        /// current time.
        /// </summary>
        public TraceCollection ToTraceCollection()
        {
            var collection = new TraceCollection();
            var values = Enum.GetValues(typeof(SParameterEnum)) as SParameterEnum[];
            var x = X.ToArray();

            foreach (var v in values)
            {
                if (v.GetTouchStoneParameter() != Parameter)
                    continue;

                var input = v.GetInputPort();
                var output = v.GetOutputPort();
                // A port pair the file holds no data for, e.g. 1-2 in a .s1p file, gives no trace.
                var y = GetY(input, output);
                if (y == null)
                    continue;
                var data = y.ToArray();

                var trace = new Trace() { Param = v, CustonName = "", Time = DateTime.Now };
                trace.SetSData(x, data);
                collection.Traces.Add(trace);
            }

            return collection;
        }

        #region Create/Read/Write
        /// <summary>
        /// Failure leaves ports at 0. TryParse also rejects a number too large for UInt32, such as
        /// ".s99999999999p".
        /// </summary>
        private static Boolean GetPortCountFromTouchStoneFileName(String path, out UInt32 ports)
        {
            var match = TOUCHSTONE_FILE_REGEX.Match(path);
            if (match == Match.Empty || match.Groups.Count < 2)
            {
                ports = 0;
                return false;
            }

            UInt32 result;
            if (!UInt32.TryParse(match.Groups[1].Value, out result))
            {
                ports = 0;
                return false;
            }

            ports = result;
            return true;
        }

        /// <summary>
        /// The comment text keeps everything after the "!", leading spaces included. Lines are told
        /// apart by their first character only, so any other line, including one with leading
        /// whitespace, is parsed as data.
        /// </summary>
        private static Boolean ReadLine(String line, TouchStone data)
        {
            if (line.StartsWith("!"))
            {
                data.Comments.Add(line.Substring(1));
                return true;
            }

            if (line.StartsWith("#"))
            {
                if (!ReadOptionLine(line, data))
                    return false;
            }
            else
            {
                if (!ReadDataLine(line, data))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Fields are taken by position. "# GHz S MA R 50" sets ScaleX to 1e9, type S and the
        /// magnitude-angle converter, and, because it has exactly six tokens, a 50 ohm reference. A
        /// line with fewer than four tokens throws, which Read turns into failure.
        /// </summary>
        private static Boolean ReadOptionLine(String line, TouchStone data)
        {
            var items = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            if (!ParseFrequencyPrefix(items[1], data))
                return false;

            if (!ParseDataType(items[2], data))
                return false;

            if (!ParseFormat(items[3], data))
                return false;

            if (items.Length == 6)
                data.ReferenceImpedance = Double.Parse(items[5], CultureInfo.InvariantCulture);

            return true;
        }

        /// <summary>
        /// An unknown unit resets the scale to 1 and fails the read.
        /// </summary>
        private static Boolean ParseFrequencyPrefix(String prefix, TouchStone data)
        {
            if ("Hz".Equals(prefix, StringComparison.OrdinalIgnoreCase))
            {
                data.ScaleX = 1e0;
                return true;
            }
            else if ("KHz".Equals(prefix, StringComparison.OrdinalIgnoreCase))
            {
                data.ScaleX = 1e3;
                return true;
            }
            else if ("MHz".Equals(prefix, StringComparison.OrdinalIgnoreCase))
            {
                data.ScaleX = 1e6;
                return true;
            }
            else if ("GHz".Equals(prefix, StringComparison.OrdinalIgnoreCase))
            {
                data.ScaleX = 1e9;
                return true;
            }
            else
            {
                data.ScaleX = 1e0;
                return false;
            }
        }

        /// <summary>
        /// Tested in the order S, Y, Z, H, G against the whole token; if none matches, S is set and
        /// false fails the read.
        /// </summary>
        private static Boolean ParseDataType(String prefix, TouchStone data)
        {
            if (S_REGEX.Match(prefix) != Match.Empty)
            {
                data.Parameter = TouchStoneParameter.S;
                return true;
            }
            if (Y_REGEX.Match(prefix) != Match.Empty)
            {
                data.Parameter = TouchStoneParameter.Y;
                return true;
            }
            if (Z_REGEX.Match(prefix) != Match.Empty)
            {
                data.Parameter = TouchStoneParameter.Z;
                return true;
            }
            if (H_REGEX.Match(prefix) != Match.Empty)
            {
                data.Parameter = TouchStoneParameter.H;
                return true;
            }
            if (G_REGEX.Match(prefix) != Match.Empty)
            {
                data.Parameter = TouchStoneParameter.G;
                return true;
            }

            data.Parameter = TouchStoneParameter.S;
            return false;
        }

        /// <summary>
        /// Only two-character tokens pass: RI, MA or DB, in any case.
        /// </summary>
        private static Boolean ParseFormat(String prefix, TouchStone data)
        {
            if (String.IsNullOrWhiteSpace(prefix) || prefix.Length != 2)
                return false;

            if (RI_REGEX.Match(prefix) != Match.Empty)
            {
                data.Converter = data.RI2Complex;
                return true;
            }
            if (MA_REGEX.Match(prefix) != Match.Empty)
            {
                data.Converter = data.MA2Complex;
                return true;
            }
            if (DB_REGEX.Match(prefix) != Match.Empty)
            {
                data.Converter = data.DB2Complex;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A whole frequency point must sit on one line, with at least 2·N²+1 tokens: 9 for two
        /// ports, 19 for three. Every token must parse as a number, even those past the ones used,
        /// which are ignored.
        /// </summary>
        private static Boolean ReadDataLine(String line, TouchStone data)
        {
            var items = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            var ldNeededItems = Math.Pow(data.PortCount, 2) * 2 + 1;
            if (items.Length < ldNeededItems)
            {
                return false;
            }

            var nums = items.Select(x =>
            {
                return Double.Parse(x, CultureInfo.InvariantCulture);
            }).ToArray();

            // A frequency of 1.5 under GHz is stored as 1.5e9.
            data.X.Add(nums[0] * data.ScaleX);

            var n = 1;
            if (data.PortCount == 2)
            {
                // With i as the outer loop and the key built as (j, i), the pairs come out 11, 21,
                // 12, 22, the column order two-port files use.
                for (var i = 1; i <= data.PortCount; i++)
                {
                    for (var j = 1; j <= data.PortCount; j++)
                    {
                        var key = YKey(j, i);
                        if (!data.Y.ContainsKey(key))
                        {
                            data.Y.Add(key, new List<Complex>());
                        }

                        var data_list = data.Y[key];
                        Double word1 = 0.0;
                        Double word2 = 0.0;

                        // special switch for 2 port dataset
                        word1 = nums[n++];
                        word2 = nums[n++];

                        var v = data.Converter(word1, word2);
                        data_list.Add(v);
                    }
                }
            }
            else
            {
                // Row order for any other port count: 11, 12, 13, 21 and so on. Lists missing from
                // Y are created on first use.
                for (var i = 1; i <= data.PortCount; i++)
                {
                    for (var j = 1; j <= data.PortCount; j++)
                    {
                        var key = YKey(i, j);
                        if (!data.Y.ContainsKey(key))
                        {
                            data.Y.Add(key, new List<Complex>());
                        }

                        var data_list = data.Y[key];
                        Double word1 = 0.0;
                        Double word2 = 0.0;

                        word1 = nums[n++];
                        word2 = nums[n++];

                        var v = data.Converter(word1, word2);
                        data_list.Add(v);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Any failure, whether from the name, a line, a parse error or I/O, returns false with
        /// data set to null. Lines are read lazily as ASCII, and blank ones are skipped.
        /// </summary>
        public static Boolean Read(String path, out TouchStone data)
        {
            UInt32 ports;
            if (!GetPortCountFromTouchStoneFileName(path, out ports))
            {
                data = null;
                return false;
            }
            try
            {
                data = new TouchStone();
                // Set directly rather than through SetPortCount, so Resize does not run and the
                // data lines create the Y lists.
                data.PortCount = ports;
                data.MD5 = path.GetFileMD5();
                data.Location = path;

                var lines = System.IO.File.ReadLines(path, Encoding.ASCII);
                foreach (var line in lines)
                {
                    if (String.IsNullOrWhiteSpace(line))
                        continue;

                    if (!TouchStone.ReadLine(line, data))
                    {
                        data = null;
                        return false;
                    }
                }

                // Points is known only after the last line, as the number of frequencies read.
                data.Points = (UInt32)data.X.Count;
                return true;
            }
            catch (Exception)
            {
                data = null;
                return false;
            }
        }

        /// <summary>
        /// Always produces two-port S data at 50 ohms, with X already in hertz. Points is copied
        /// from the collection rather than counted, and Write reads each list up to that count.
        /// </summary>
        public static TouchStone Create(TraceCollection collection)
        {
            var data = new TouchStone();
            data.ReferenceImpedance = 50;
            data.Parameter = TouchStoneParameter.S;
            data.PortCount = 2;
            data.Points = collection.Points;
            data.CustomName = collection.CustonName;
            data.ScaleX = 1.0;

            data.X.AddRange(collection.AxisX);
            foreach (var t in collection.Traces)
            {
                var p = t.Param;
                var input = p.GetInputPort();
                var output = p.GetOutputPort();
                var key = YKey(input, output);

                // Only the first trace for a port pair is kept; later traces with the same pair
                // are skipped.
                if (!data.Y.ContainsKey(key))
                {
                    var yData = new List<Complex>();
                    data.Y.Add(key, yData);
                    yData.AddRange(t.Data);
                }
            }

            return data;
        }

        /// <summary>
        /// Lines are built in memory and written in one call. An error while formatting, such as a
        /// missing pair in a non-two-port file, therefore leaves the target file unchanged and
        /// returns false.
        /// </summary>
        public static Boolean Write(String path, TouchStone data)
        {
            var lines = new List<String>();
            try
            {
                // A comment keeps its own leading space, and the column header written below is
                // not written again as a comment, so a file read back and rewritten keeps its
                // comments as they were.
                lines.AddRange(data.Comments.Where(x => !x.StartsWith("Freq \t ")).Select(x => "!" + x));
                // The option line always says Hz and RI, since X is held in hertz and Y as complex
                // numbers, whatever the source file used. The parameter is written by its enum
                // name.
                lines.Add(String.Format(CultureInfo.InvariantCulture, "#\t Hz \t {0} \t RI \t R \t {1}", data.Parameter, data.ReferenceImpedance));

                var header = "!Freq \t ";
                if (data.PortCount == 2)
                {
                    for (UInt32 i = 0; i < data.PortCount; i++)
                    {
                        for (UInt32 j = 0; j < data.PortCount; j++)
                        {
                            header += String.Format("S{0}{1} Real \t ", j + 1, i + 1);
                            header += String.Format("S{0}{1} Imag \t ", j + 1, i + 1);
                        }
                    }
                }
                else
                {
                    for (UInt32 i = 0; i < data.PortCount; i++)
                    {
                        for (UInt32 j = 0; j < data.PortCount; j++)
                        {
                            header += String.Format("S{0}{1} Real \t ", i + 1, j + 1);
                            header += String.Format("S{0}{1} Imag \t ", i + 1, j + 1);
                        }
                    }
                }

                lines.Add(header);
                for (UInt32 k = 0; k < data.Points; k++)
                {
                    var xStr = data.X[(Int32)k].ToString(CultureInfo.InvariantCulture) + " \t ";
                    if (data.PortCount == 2)
                    {
                        for (UInt32 i = 0; i < data.PortCount; i++)
                        {
                            for (UInt32 j = 0; j < data.PortCount; j++)
                            {
                                var key = YKey(j + 1, i + 1);
                                if (data.Y.ContainsKey(key))
                                {
                                    var s = data.Y[key][(Int32)k];
                                    // Each number has eight decimals and a three-digit exponent;
                                    // 0.5 becomes 5.00000000E-001.
                                    xStr += s.Real.ToString("0.00000000E+000", CultureInfo.InvariantCulture) + " \t ";
                                    xStr += s.Imaginary.ToString("0.00000000E+000", CultureInfo.InvariantCulture) + " \t ";
                                }
                                else
                                {
                                    // A missing two-port pair is written as zeros, so a collection
                                    // with only S21 still gives a full line.
                                    xStr += 0.ToString("0.00000000E+000", CultureInfo.InvariantCulture) + " \t ";
                                    xStr += 0.ToString("0.00000000E+000", CultureInfo.InvariantCulture) + " \t ";
                                }
                            }
                        }
                    }
                    else
                    {
                        for (UInt32 i = 0; i < data.PortCount; i++)
                        {
                            for (UInt32 j = 0; j < data.PortCount; j++)
                            {
                                // Unlike the two-port branch, a missing pair throws here and the
                                // write fails.
                                var key = YKey(i + 1, j + 1);
                                var s = data.Y[key][(Int32)k];
                                xStr += s.Real.ToString("0.00000000E+000", CultureInfo.InvariantCulture) + " \t ";
                                xStr += s.Imaginary.ToString("0.00000000E+000", CultureInfo.InvariantCulture) + " \t ";
                            }
                        }
                    }

                    lines.Add(xStr);
                }

                System.IO.File.WriteAllLines(path, lines);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
        #endregion
    }
}
