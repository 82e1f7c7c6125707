/*
 * Extension helpers for tasks and byte segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DraroVia.Comm.Tcp
{
    public static class TplExtensions
    {
        /// <summary>
        /// The body is empty, so the task is neither awaited nor observed here.
        /// </summary>
        public static void Forget(this Task task)
        { }

        /// <summary>
        /// Each byte in the segment's window becomes two uppercase hex digits, joined by spaces;
        /// for example, bytes 10 and 255 give "0A FF", and an empty segment gives an empty string.
        /// </summary>
        public static string ToHexString(this ArraySegment<byte> segment)
        {
            var listStr = new List<string>();
            for (var i = 0; i < segment.Count; i++)
                listStr.Add(segment.Array[segment.Offset + i].ToString("X2"));
            return string.Join(" ", listStr);
        }
    }
}
