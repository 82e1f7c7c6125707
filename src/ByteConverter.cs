using System;
using System.Collections.Generic;

namespace DraroVia
{
    public static class ByteConverter
    {
        /// <summary>
        /// 字节数转 Int16
        /// </summary>
        /// <param name="data">字节数组</param>
        /// <param name="startIndex">数据起始地址</param>
        /// <param name="isLittleEndian">字节序</param>
        /// <returns></returns>
        public static Int16 ToInt16(Byte[] data, Int32 startIndex, Boolean isLittleEndian = true)
        {
            if (BitConverter.IsLittleEndian == isLittleEndian)
            {
                return BitConverter.ToInt16(data, startIndex);
            }
            else
            {
                // Example: bytes 0xFF, 0xFE read big-endian give 0xFFFE, which the cast turns into
                // -2, while 0x12, 0x34 give 4660.
                return (Int16)((data[startIndex] << 8) | data[startIndex + 1]);
            }
        }

        /// <summary>
        /// 字节数转 UInt16
        /// </summary>
        /// <param name="data">字节数组</param>
        /// <param name="startIndex">数据起始地址</param>
        /// <param name="isLittleEndian">字节序</param>
        /// <returns></returns>
        public static UInt16 ToUInt16(Byte[] data, Int32 startIndex, Boolean isLittleEndian = true)
        {
            if (BitConverter.IsLittleEndian == isLittleEndian)
            {
                return BitConverter.ToUInt16(data, startIndex);
            }
            else
            {
                // Same bytes as ToInt16 but unsigned, so 0xFF, 0xFE gives 65534.
                return (ushort)((data[startIndex] << 8) | data[startIndex + 1]);
            }
        }

        /// <summary>
        /// 字节数组转 Int32
        /// </summary>
        /// <param name="data">字节数组</param>
        /// <param name="startIndex">数据起始地址</param>
        /// <param name="isLittleEndian">字节序</param>
        /// <returns></returns>
        public static Int32 ToInt32(Byte[] data, Int32 startIndex, Boolean isLittleEndian = true)
        {
            if (BitConverter.IsLittleEndian == isLittleEndian)
            {
                return BitConverter.ToInt32(data, startIndex);
            }
            else
            {
                // The shifts are done in int, so a first byte of 0x80 or more sets the sign bit:
                // 0xFF, 0xFF, 0xFF, 0xFE gives -2, and 0x00, 0x00, 0x01, 0x00 gives 256.
                return (((data[startIndex] << 24) | (data[startIndex + 1] << 16)) | (data[startIndex + 2] << 8)) | data[startIndex + 3];
            }
        }

        /// <summary>
        /// 字节数组转 UInt32
        /// </summary>
        /// <param name="data">字节数组</param>
        /// <param name="startIndex">数据起始地址</param>
        /// <param name="isLittleEndian">字节序</param>
        /// <returns></returns>
        public static UInt32 ToUInt32(Byte[] data, Int32 startIndex, Boolean isLittleEndian = true)
        {
            if (BitConverter.IsLittleEndian == isLittleEndian)
            {
                return BitConverter.ToUInt32(data, startIndex);
            }
            else
            {
                // Each byte is widened to UInt32 before shifting, so a high first byte stays
                // positive: 0xFF, 0xFF, 0xFF, 0xFE gives 4294967294.
                return (((((UInt32)data[startIndex]) << 24) | (((UInt32)data[startIndex + 1]) << 16)) | (((UInt32)data[startIndex + 2]) << 8)) | data[startIndex + 3];
            }
        }

        /// <summary>
        /// 字节数组转 Int64
        /// </summary>
        /// <param name="data">字节数组</param>
        /// <param name="startIndex">数据起始地址</param>
        /// <param name="isLittleEndian">字节序</param>
        /// <returns></returns>
        public static Int64 ToInt64(Byte[] data, Int32 startIndex, Boolean isLittleEndian = true)
        {
            if (BitConverter.IsLittleEndian == isLittleEndian)
            {
                return BitConverter.ToInt64(data, startIndex);
            }
            else
            {
                // Widening each byte to Int64 before shifting stops the 32-bit int shift masking
                // from wrapping the upper shifts; a first byte of 0x80 or more gives a negative
                // result.
                return ((((((((Int64)data[startIndex]) << 56) | (((Int64)data[startIndex + 1]) << 48)) | (((Int64)data[startIndex + 2]) << 40)) | (((Int64)data[startIndex + 3]) << 32)) |
                    (((((Int64)data[startIndex + 4]) << 24) | (((Int64)data[startIndex + 5]) << 16)) | (((Int64)data[startIndex + 6]) << 8)) | data[startIndex + 7]));
            }
        }

        /// <summary>
        /// 字节数组转 UInt64
        /// </summary>
        /// <param name="data">字节数组</param>
        /// <param name="startIndex">数据起始地址</param>
        /// <param name="isLittleEndian">字节序</param>
        /// <returns></returns>
        public static UInt64 ToUInt64(Byte[] data, Int32 startIndex, Boolean isLittleEndian = true)
        {
            if (BitConverter.IsLittleEndian == isLittleEndian)
            {
                return BitConverter.ToUInt64(data, startIndex);
            }
            else
            {
                // Same assembly as ToInt64 but unsigned, so eight 0xFF bytes give
                // 18446744073709551615 rather than -1.
                return ((((((((UInt64)data[startIndex]) << 56) | (((UInt64)data[startIndex + 1]) << 48)) | (((UInt64)data[startIndex + 2]) << 40)) | (((UInt64)data[startIndex + 3]) << 32)) |
                       (((((UInt64)data[startIndex + 4]) << 24) | (((UInt64)data[startIndex + 5]) << 16)) | (((UInt64)data[startIndex + 6]) << 8)) | data[startIndex + 7]));
            }
        }

        /// <summary>
        /// 字节数组转 Float
        /// </summary>
        /// <param name="data">字节数组</param>
        /// <param name="startIndex">数据起始地址</param>
        /// <param name="isLittleEndian">字节序</param>
        /// <returns></returns>
        public static Single ToSingle(Byte[] data, Int32 startIndex, Boolean isLittleEndian = true)
        {
            if (BitConverter.IsLittleEndian == isLittleEndian)
            {
                return BitConverter.ToSingle(data, startIndex);
            }
            else
            {
                // Reverses the four bytes into a new buffer, so BitConverter, which reads in host
                // order, sees them in the opposite order from how they are stored.
                var buf = new byte[] { data[startIndex + 3], data[startIndex + 2], data[startIndex + 1], data[startIndex] };
                return BitConverter.ToSingle(buf, 0);
            }
        }

        /// <summary>
        /// 字节数组转 Double
        /// </summary>
        /// <param name="data">字节数组</param>
        /// <param name="startIndex">数据起始地址</param>
        /// <param name="isLittleEndian">字节序</param>
        /// <returns></returns>
        public static Double ToDouble(Byte[] data, Int32 startIndex, Boolean isLittleEndian = true)
        {
            if (BitConverter.IsLittleEndian == isLittleEndian)
            {
                return BitConverter.ToDouble(data, startIndex);
            }
            else
            {
                // Builds the fully reversed eight-byte copy in two steps: the first four slots
                // take the last four source bytes, and the last four slots then take the first
                // four in reverse.
                byte[] bytes = new byte[] { data[startIndex + 7], data[startIndex + 6], data[startIndex + 5], data[startIndex + 4], 0, 0, 0, 0 };
                bytes[4] = data[startIndex + 3];
                bytes[5] = data[startIndex + 2];
                bytes[6] = data[startIndex + 1];
                bytes[7] = data[startIndex];
                return BitConverter.ToDouble(bytes, 0);
            }
        }

        /// <summary>
        /// 字节数组转 Double 列表
        /// </summary>
        /// <param name="data">字节数组</param>
        /// <param name="startIndex">数据起始地址</param>
        /// <param name="doubleCount">Double 的个数</param>
        /// <param name="isLittleEndian">字节序</param>
        /// <returns></returns>
        public static Double[] ToDoubleArray(Byte[] data, Int32 startIndex, Int32 doubleCount, Boolean isLittleEndian = true)
        {
            // Needs startIndex + 8 * doubleCount bytes; for example, startIndex 4 with doubleCount
            // 3 reads offsets 4, 12 and 20. A doubleCount of 0 or less returns an empty array.
            List<Double> ret = new List<Double>();
            int offset = startIndex;
            for (int i = 0; i < doubleCount; i++)
            {
                var temp = ToDouble(data, offset, isLittleEndian);
                offset += 8;
                ret.Add(temp);
            }
            return ret.ToArray();
        }
    }
}
