/*
 * Groups Trace objects and forwards lookups by SParameterEnum to the first Trace with a matching
 * Param. Collection-wide Points and AxisX come from the first trace only. TouchStone files are
 * read and written through the TouchStone type, and any exception there becomes a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraroVia
{
    public class TraceCollection
    {
        public List<Trace> Traces { get; } = new List<Trace>();

        public TraceCollection()
        {
        }

        public TraceCollection(TraceCollection other)
        {
            this.CustonName = other.CustonName;
            this.Time = other.Time;
            // Each Trace is copied through its copy constructor, so the lists are independent
            // while the axis and sample arrays stay shared with the source traces.
            foreach (var trace in other.Traces)
            {
                this.Traces.Add(new Trace(trace));
            }
        }

        public string CustonName { get; set; }

        public DateTime Time { get; set; }

        public bool HasTrace => this.Traces.Any<Trace>();

        public uint Points => this.Traces.FirstOrDefault()?.Points ?? 0;

        public double[] AxisX => this.Traces.FirstOrDefault()?.AxisX;

        public Trace GetTrace(SParameterEnum param)
        {
            // If several traces share a Param, only the first in list order is ever returned.
            return this.Traces.FirstOrDefault(x => x.Param == param);
        }

        /// <summary>
        /// 获取 Param 指定的参数下的某个格式的数据
        /// </summary>
        public double[] GetTraceData(SParameterEnum param, SParameterFormatEnum format)
        {
            var trace = GetTrace(param);
            if (trace == null)
            {
                return null;
            }
            return trace.GetData(format);
        }

        /// <summary>
        /// 获取 Param 指定的参数下的某个格式的数据的某个值
        /// </summary>
        public double GetTraceData(SParameterEnum param, SParameterFormatEnum format, double freq)
        {
            var trace = GetTrace(param);
            if (trace == null)
            {
                // -1000 matches the value Trace.GetData returns when there is no data, so callers
                // see one sentinel either way.
                return -1000;
            }
            return trace.GetData(format, freq);
        }

        /// <summary>
        /// 获取 Param 指定的参数下的某个格式的数据的某个范围的值
        /// </summary>
        public IEnumerable<double> GetTraceData(SParameterEnum param, SParameterFormatEnum format, double start, double stop)
        {
            var trace = GetTrace(param);
            if (trace == null)
            {
                // Null here means no trace for param, while an empty sequence from the trace means
                // the range fell outside its axis.
                return null;
            }
            return trace.GetData(format, start, stop);
        }

        public TracePoint GetTracePoint(SParameterEnum param, double freq)
        {
            var trace = GetTrace(param);
            return trace?.GetTracePoint(freq);
        }

        public IEnumerable<TracePoint> GetTracePoints(SParameterEnum param, double start, double stop)
        {
            var trace = GetTrace(param);
            return trace?.GetTracePoints(start, stop);
        }

        public static bool LoadFromTouchStone(string path, out TraceCollection coll)
        {
            coll = null;
            // coll stays null on any failure, including exceptions from reading, which are
            // swallowed.
            try
            {
                TouchStone touchStone;
                if (TouchStone.Read(path, out touchStone))
                {
                    coll = touchStone.ToTraceCollection();
                    return (coll != null);
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public bool Write2TouchStone(string path)
        {
            try
            {
                // Exceptions from Create or Write also make this method return false.
                var touchStone = TouchStone.Create(this);
                return TouchStone.Write(path, touchStone);
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
