/*
 * Converts hex text into bytes, and writes numeric values into an existing byte array at an offset
 * in a chosen byte order. The hex helpers parse eagerly into a List<byte>. Every SetBytes overload
 * follows one pattern: it takes the host-order bytes from BitConverter, copies them as they are
 * when the host order matches the request, and otherwise writes them reversed. SetBytes overwrites
 * the bytes at offset and does not change the array's length.
 */
using System;
using System.Collections.Generic;

namespace DraroVia
{
    public static class ArrayExtensions
    {
        /// <summary>
        /// 将字符串数组转换为字节数组
        /// </summary>
        public static IEnumerable<byte> ToHexBytes(this IEnumerable<string> input)
        {
            // Each string must be one base-16 byte value: "FF" gives 255 and "0A" gives 10, while
            // a value above FF makes Convert.ToByte throw.
            var ret = new List<byte>();
            foreach (var hex in input)
            {
                var data = Convert.ToByte(hex, 16);
                ret.Add(data);
            }
            return ret;
        }

        /// <summary>
        /// 将16进制字符串转换为字节数组
        /// </summary>
        public static IEnumerable<byte> ToHexBytes(this string input)
        {
            // Odd-length input is padded on the right, so "ABC" becomes "ABC0" and yields 0xAB,
            // 0xC0; an empty string yields an empty list.
            if (input.Length % 2 != 0)
            {
                input += "0";
            }
            var ret = new List<byte>();
            for (var i = 0; i < input.Length; i += 2)
            {
                // Reads two characters per byte, so "1A2B" gives 0x1A and then 0x2B.
                var data = Convert.ToByte(input.Substring(i, 2), 16);
                ret.Add(data);
            }
            return ret;
        }

        /// <summary>
        /// 在数组中的指定位置插入数据
        /// </summary>
        /// <param name="array">数据</param>
        /// <param name="offset">插入数据的起始地址</param>
        /// <param name="value">要插入的数据</param>
        /// <param name="littleEndian">大小端</param>
        public static void SetBytes(this byte[] array, int offset, int value, bool littleEndian = true)
        {
            // Needs offset + 4 <= array.Length. Example: value 0x01020304 with littleEndian false
            // on a little-endian host gives src 04 03 02 01, and the array receives 01 02 03 04
            // starting at offset.
            var src = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian == littleEndian)
            {
                Array.Copy(src, 0, array, offset, 4);
            }
            else
            {
                // This branch writes the bytes one at a time, so an offset too close to the end
                // can leave the first bytes written before the indexer throws.
                array[offset] = src[3];
                array[offset + 1] = src[2];
                array[offset + 2] = src[1];
                array[offset + 3] = src[0];
            }
        }

        /// <summary>
        /// 在数组中的指定位置插入数据
        /// </summary>
        /// <param name="array">数据</param>
        /// <param name="offset">插入数据的起始地址</param>
        /// <param name="value">要插入的数据</param>
        /// <param name="littleEndian">大小端</param>
        public static void SetBytes(this byte[] array, int offset, uint value, bool littleEndian = true)
        {
            // Unsigned twin of the int overload with the same four-byte layout, so 0xFFFFFFFF and
            // -1 produce identical bytes.
            var src = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian == littleEndian)
            {
                Array.Copy(src, 0, array, offset, 4);
            }
            else
            {
                array[offset] = src[3];
                array[offset + 1] = src[2];
                array[offset + 2] = src[1];
                array[offset + 3] = src[0];
            }
        }

        /// <summary>
        /// 在数组中的指定位置插入数据
        /// </summary>
        /// <param name="array">数据</param>
        /// <param name="offset">插入数据的起始地址</param>
        /// <param name="value">要插入的数据</param>
        /// <param name="littleEndian">大小端</param>
        public static void SetBytes(this byte[] array, int offset, short value, bool littleEndian = true)
        {
            // Two-byte version: 0x1234 written big-endian stores 0x12 and then 0x34, and it needs
            // offset + 2 <= array.Length.
            var src = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian == littleEndian)
            {
                Array.Copy(src, 0, array, offset, 2);
            }
            else
            {
                array[offset] = src[1];
                array[offset + 1] = src[0];
            }
        }

        /// <summary>
        /// 在数组中的指定位置插入数据
        /// </summary>
        /// <param name="array">数据</param>
        /// <param name="offset">插入数据的起始地址</param>
        /// <param name="value">要插入的数据</param>
        /// <param name="littleEndian">大小端</param>
        public static void SetBytes(this byte[] array, int offset, ushort value, bool littleEndian = true)
        {
            // Same two-byte layout as the short overload, so ushort 65535 and short -1 store the
            // same bytes.
            var src = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian == littleEndian)
            {
                Array.Copy(src, 0, array, offset, 2);
            }
            else
            {
                array[offset] = src[1];
                array[offset + 1] = src[0];
            }
        }

        /// <summary>
        /// 在数组中的指定位置插入数据
        /// </summary>
        /// <param name="array">数据</param>
        /// <param name="offset">插入数据的起始地址</param>
        /// <param name="value">要插入的数据</param>
        /// <param name="littleEndian">大小端</param>
        public static void SetBytes(this byte[] array, int offset, long value, bool littleEndian = true)
        {
            // Eight-byte version; the reversed branch writes src[7] first, so a big-endian request
            // on a little-endian host puts the most significant byte at offset.
            var src = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian == littleEndian)
            {
                Array.Copy(src, 0, array, offset, 8);
            }
            else
            {
                array[offset] = src[7];
                array[offset + 1] = src[6];
                array[offset + 2] = src[5];
                array[offset + 3] = src[4];
                array[offset + 4] = src[3];
                array[offset + 5] = src[2];
                array[offset + 6] = src[1];
                array[offset + 7] = src[0];
            }
        }

        /// <summary>
        /// 在数组中的指定位置插入数据
        /// </summary>
        /// <param name="array">数据</param>
        /// <param name="offset">插入数据的起始地址</param>
        /// <param name="value">要插入的数据</param>
        /// <param name="littleEndian">大小端</param>
        public static void SetBytes(this byte[] array, int offset, ulong value, bool littleEndian = true)
        {
            // Same eight-byte layout as the long overload, for unsigned values.
            var src = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian == littleEndian)
            {
                Array.Copy(src, 0, array, offset, 8);
            }
            else
            {
                array[offset] = src[7];
                array[offset + 1] = src[6];
                array[offset + 2] = src[5];
                array[offset + 3] = src[4];
                array[offset + 4] = src[3];
                array[offset + 5] = src[2];
                array[offset + 6] = src[1];
                array[offset + 7] = src[0];
            }
        }

        /// <summary>
        /// 在数组中的指定位置插入数据
        /// </summary>
        /// <param name="array">数据</param>
        /// <param name="offset">插入数据的起始地址</param>
        /// <param name="value">要插入的数据</param>
        /// <param name="littleEndian">大小端</param>
        public static void SetBytes(this byte[] array, int offset, float value, bool littleEndian = true)
        {
            // Stores the four-byte IEEE 754 single-precision bit pattern; 1.0f written big-endian
            // gives 3F 80 00 00.
            var src = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian == littleEndian)
            {
                Array.Copy(src, 0, array, offset, 4);
            }
            else
            {
                array[offset] = src[3];
                array[offset + 1] = src[2];
                array[offset + 2] = src[1];
                array[offset + 3] = src[0];
            }
        }

        /// <summary>
        /// 在数组中的指定位置插入数据
        /// </summary>
        /// <param name="array">数据</param>
        /// <param name="offset">插入数据的起始地址</param>
        /// <param name="value">要插入的数据</param>
        /// <param name="littleEndian">大小端</param>
        public static void SetBytes(this byte[] array, int offset, double value, bool littleEndian = true)
        {
            // Stores the eight-byte IEEE 754 double-precision bit pattern, reversed the same way
            // as in the long overload.
            var src = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian == littleEndian)
            {
                Array.Copy(src, 0, array, offset, 8);
            }
            else
            {
                array[offset] = src[7];
                array[offset + 1] = src[6];
                array[offset + 2] = src[5];
                array[offset + 3] = src[4];
                array[offset + 4] = src[3];
                array[offset + 5] = src[2];
                array[offset + 6] = src[1];
                array[offset + 7] = src[0];
            }
        }
    }
}
