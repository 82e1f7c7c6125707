/*
 * Holds one S-parameter sweep: an axis of frequencies plus interleaved real/imaginary samples,
 * paired into Complex points. SetSData sets AxisX, SData, Data and Points together and clears the
 * dB, real and imaginary caches, which the DB, Real and Imag getters rebuild from Data on demand.
 * Lookups find positions with GetAxisXIndex_Ceil and GetAxisXIndex_Floor, which expect AxisX in
 * ascending order, and fill in values between stored points through
 * RFExtentions.LinearInterpolateY. Out-of-range lookups give -1000 for a scalar, null for a single
 * TracePoint and an empty list for ranges.
 */
using System;
using System.Linq;
using System.Numerics;

namespace DraroVia
{
    public class Trace
    {
        public Trace()
        {
            // A new trace starts with Points 0 and null arrays, so IsEmpty is true.
            this.Param = SParameterEnum.S11;
            this.Points = 0;
        }

        public Trace(Trace other)
        {
            // AxisX and SData are passed by reference, so the copy shares those arrays with other;
            // Data and Points are rebuilt, and the caches start empty.
            this.MeasID = other.MeasID;
            this.CustonName = other.CustonName;
            this.Time = other.Time;
            this.Param = other.Param;
            this.SetSData(other.AxisX, other.SData);
        }

        public int MeasID { get; set; }

        public string CustonName { get; set; }

        public DateTime Time { get; set; }

        public SParameterEnum Param { get; set; }

        public uint Points { get; private set; }

        public double[] AxisX { get; private set; }

        public Complex[] Data { get; private set; }

        public double[] SData { get; private set; }

        /// <summary>
        /// Caches the dB view on first read; SetSData drops the cache.
        /// </summary>
        public double[] DB
        {
            get
            {
                // An empty cached array counts as no cache, so it is rebuilt whenever Data exists;
                // when Data is null an empty array is stored, so the getter never returns null.
                if (this._DB == null || !this._DB.Any<double>())
                {
                    if (this.Data != null)
                    {
                        this._DB = this.Data.Select(x => RFExtentions.RI2DB(x)).ToArray();
                    }
                    else if (this._DB == null)
                    {
                        this._DB = new double[0];
                    }
                }
                return this._DB;
            }
        }

        /// <summary>
        /// Follows the same caching rule as DB.
        /// </summary>
        public double[] Real
        {
            get
            {
                if (this._Real == null || !this._Real.Any<double>())
                {
                    if (this.Data != null)
                    {
                        this._Real = this.Data.Select(x => x.Real).ToArray();
                    }
                    else if (this._Real == null)
                    {
                        this._Real = new double[0];
                    }
                }
                return this._Real;
            }
        }

        public double[] Imag
        {
            get
            {
                if (this._Imag == null || !this._Imag.Any<double>())
                {
                    if (this.Data != null)
                    {
                        this._Imag = this.Data.Select(x => x.Imaginary).ToArray();
                    }
                    else if (this._Imag == null)
                    {
                        this._Imag = new double[0];
                    }
                }
                return this._Imag;
            }
        }

        /// <summary>
        /// True for a newly constructed trace and after SetSData received null or empty input.
        /// </summary>
        public bool IsEmpty => (this.Points <= 0 || this.AxisX == null || this.Data == null || this.SData == null);

        public double StartX
        {
            get
            {
                if (!this.IsEmpty)
                {
                    return this.AxisX.First();
                }
                return 0.0;
            }
        }

        public double StopX
        {
            get
            {
                if (!this.IsEmpty)
                {
                    return this.AxisX.Last();
                }
                return 0.0;
            }
        }

        public double StepX
        {
            get
            {
                // Uses only the first two axis values, so it matches the real spacing only on an
                // evenly spaced axis: [1e9, 1.5e9, 2e9] gives 5e8.
                if (this.Points > 1)
                {
                    return (this.AxisX[1] - this.AxisX[0]);
                }
                return 0.0;
            }
        }

        /// <summary>
        /// sData is in the format of [Re1],[Im1],[Re2],[Im2],[Re3],[Im3],...
        /// </summary>
        public void SetSData(double[] axisX, double[] sData)
        {
            // The caches are cleared first, so DB, Real and Imag rebuild from the new Data instead
            // of returning values from the previous sweep.
            this._DB = this._Real = this._Imag = null;
            if (axisX == null || !axisX.Any<double>() || sData == null || !sData.Any<double>())
            {
                this.Points = 0;
                this.AxisX = null;
                this.Data = null;
                this.SData = null;
                return;
            }
            this.AxisX = axisX;
            this.SData = sData;
            // Where keeps one entry per pair, and Select's own index then counts pairs, so pair i
            // reads sData[2i] and sData[2i+1]: [1, 2, 3, 4] becomes 1+2i and 3+4i.
            this.Data = SData.Where((double x, int i) => i % 2 == 0).Select((double x, int i) => new Complex(sData[i * 2], sData[i * 2 + 1])).ToArray();
            // Points is the smaller of the two counts, so 201 axis values with 400 doubles give
            // 200.
            this.Points = (uint)Math.Min(axisX.Length, Data.Length);
        }

        public void SetSData(double[] axisX, Complex[] sData)
        {
            // Flattens to the interleaved layout, so the double[] overload does the pairing and
            // the empty checks.
            double[] data = sData.SelectMany(x => new double[] { x.Real, x.Imaginary }).ToArray();
            this.SetSData(axisX, data);
        }

        /// <summary>
        /// 获得 Trace 的 Re/Im/dB 值
        /// </summary>
        public double[] GetData(SParameterFormatEnum format)
        {
            // Formats other than MLOG, REAL and IMAG return null, which the other GetData
            // overloads treat as no data.
            switch (format)
            {
                case SParameterFormatEnum.MLOG:
                    return this.DB;
                case SParameterFormatEnum.REAL:
                    return this.Real;
                case SParameterFormatEnum.IMAG:
                    return this.Imag;
                default:
                    return null;
            }
        }

        /// <summary>
        /// 获取指定频点格式化后的数据
        /// dB / Re / Im
        /// </summary>
        public double GetData(SParameterFormatEnum format, double freq)
        {
            // Example with AxisX [1, 2, 3]: freq 2 returns data[1] directly, freq 2.5 gives index
            // 2 and interpolates between points 1 and 2, and freq 0.5 or 3.5 gives -1000.
            var data = GetData(format);
            if (data == null || !data.Any<double>())
            {
                return -1000;
            }
            // 频点对应的索引
            var index = this.GetAxisXIndex_Ceil(freq);
            if (index < 0)
            {
                return -1000;
            }
            // 计算精准插值处的频点数据
            // 频率正好与某个索引中断对应
            if (this.AxisX[index] == freq)
            {
                return data[index];
            }
            // 交接索引前没有频率点
            if (index == 0)
            {
                return -1000;
            }
            return RFExtentions.LinearInterpolateY(AxisX[index - 1], data[index - 1], AxisX[index], data[index], freq);
        }

        /// <summary>
        /// 获取指定范围内的格式化后的数据
        /// dB / Re / Im
        /// </summary>
        public System.Collections.Generic.IEnumerable<double> GetData(SParameterFormatEnum format, double start, double stop)
        {
            // Example with AxisX [1, 2, 3, 4] and the range 1.5 to 3.5: indexStart is 1 and
            // indexStop is 2, so the result is the value at 1.5, then data[1], data[2] and the
            // value at 3.5.
            var data = this.GetData(format);
            // 开始/结束频率在 AxisX 的索引
            var indexStart = this.GetAxisXIndex_Ceil(start);
            var indexStop = this.GetAxisXIndex_Floor(stop);
            var ret = new System.Collections.Generic.List<double>();
            if (data == null || indexStart < 0 || indexStop < 0)
            {
                return ret;
            }
            // 起始频率不正好等于 AxisX 中某个频率时才会获取插值
            if (this.AxisX[indexStart] != start && indexStart > 0)
            {
                // 计算精准插值处的频点数据
                ret.Add(RFExtentions.LinearInterpolateY(AxisX[indexStart - 1], data[indexStart - 1], AxisX[indexStart], data[indexStart], start));
            }
            for (int i = indexStart; i <= indexStop; i++)
            {
                ret.Add(data[i]);
            }
            // 结束频率不正好等于 AxisX 中某个频率时才会获取插值
            if (this.AxisX[indexStop] != stop && indexStop < this.AxisX.Length - 1)
            {
                // 计算精准插值处的频点数据
                ret.Add(RFExtentions.LinearInterpolateY(AxisX[indexStop], data[indexStop], AxisX[indexStop + 1], data[indexStop + 1], stop));
            }
            return ret;
        }

        /// <summary>
        /// 获取某个频率点的轨迹数据
        /// 如果频率点不在轨迹对应的频率范围内，则返回 Null
        /// 如果频率点刚好是轨迹频率范围的中断点，则直接返回该中断点的真实数据值
        /// 如果频率点是轨迹频率范围内的某个点，则该点的值通过前后两个中断点进行线性插值
        /// </summary>
        public TracePoint GetTracePoint(double freq)
        {
            // Works on the complex Data rather than a formatted array; exact, interpolated and
            // out-of-range freq follow the same rules as GetData(format, freq), with null in place
            // of -1000.
            if (this.Data == null)
            {
                return null;
            }
            // 频点对应的索引
            var index = this.GetAxisXIndex_Ceil(freq);
            // 不存在交接的索引
            if (index < 0)
            {
                return null;
            }
            // 计算精准插值处的频点数据
            // 交接正好与某个索引中断对应
            if (this.AxisX[index] == freq)
            {
                return new TracePoint(freq, this.Data[index]);
            }
            // 交接索引前没有频率点
            if (index == 0)
            {
                return null;
            }
            var value = RFExtentions.LinearInterpolateY(this.AxisX[index - 1], this.Data[index - 1], this.AxisX[index], this.Data[index], freq);
            return new TracePoint(freq, value);
        }

        /// <summary>
        /// 获取某个频率范围内的轨迹中断数据
        /// 计算出精准插值处的频点数据
        /// </summary>
        public System.Collections.Generic.IEnumerable<TracePoint> GetTracePoints(double start, double stop)
        {
            // An empty list means a bound lies outside the axis or AxisX is null or empty.
            var indexStart = this.GetAxisXIndex_Ceil(start);
            var indexStop = this.GetAxisXIndex_Floor(stop);
            var tracePoints = new System.Collections.Generic.List<TracePoint>();
            if (indexStart < 0 || indexStop < 0)
            {
                return tracePoints;
            }
            // 起始频率不正好等于 AxisX 中某个频率时才会获取插值
            if (this.AxisX[indexStart] != start)
            {
                // 计算精准插值处的频点数据
                tracePoints.Add(new TracePoint(start, RFExtentions.LinearInterpolateY(this.AxisX[indexStart - 1], this.Data[indexStart - 1], this.AxisX[indexStart], this.Data[indexStart], start)));
            }
            // 原始频点数据
            for (int i = indexStart; i <= indexStop; i++)
            {
                tracePoints.Add(new TracePoint(this.AxisX[i], this.Data[i]));
            }
            // 结束频率不正好等于 AxisX 中某个频率时才会获取插值
            if (this.AxisX[indexStop] != stop && indexStop < this.AxisX.Length - 1)
            {
                // 计算精准插值处的频点数据
                tracePoints.Add(new TracePoint(stop, RFExtentions.LinearInterpolateY(this.AxisX[indexStop], this.Data[indexStop], this.AxisX[indexStop + 1], this.Data[indexStop + 1], stop)));
            }
            return tracePoints;
        }

        /// <summary>
        /// 在某个频率点，轨迹的中断频率之后频率点对应的索引
        /// </summary>
        public int GetAxisXIndex_Ceil(double x)
        {
            // Finds the first i with AxisX[i-1] < x <= AxisX[i], or 0 when x equals AxisX[0]. On
            // [1, 2, 3], x 2.5 gives 2, x 2 gives 1, and x 0.5 or 3.5 gives -1; a null or empty
            // axis also gives -1.
            if (this.AxisX?.Any<double>() == true)
            {
                if (this.AxisX[0] == x)
                {
                    return 0;
                }
                for (int i = 1; i < this.AxisX.Length; i++)
                {
                    if (this.AxisX[i] >= x && this.AxisX[i - 1] < x)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// 某个频率点，轨迹的中断频率之前频率点对应的索引
        /// </summary>
        public int GetAxisXIndex_Floor(double x)
        {
            // Finds i with AxisX[i] <= x < AxisX[i+1], or the last index when x equals the last
            // value. On [1, 2, 3], x 2.5 gives 1, x 3 gives 2, and x 0.5 or 3.5 gives -1.
            if (this.AxisX?.Any<double>() == true)
            {
                for (int i = 0; i < this.AxisX.Length - 1; i++)
                {
                    if (this.AxisX[i] <= x && this.AxisX[i + 1] > x)
                    {
                        return i;
                    }
                }
                if (this.AxisX[this.AxisX.Length - 1] == x)
                {
                    return this.AxisX.Length - 1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Caches behind DB, Real and Imag; they are null until first read and are reset by
        /// SetSData.
        /// </summary>
        private double[] _DB;
        private double[] _Real;
        private double[] _Imag;
    }
}
