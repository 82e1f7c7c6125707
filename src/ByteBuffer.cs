/*
 * Growable byte buffer for building binary data. Append writes a value at Cursor and advances it,
 * growing Data when needed, while Set writes at a fixed offset and never grows. Cursor counts the
 * bytes in use, so it is both the next write position and the length that ToJoinedHexString shows.
 * Multi-byte values go through the SetBytes extension, with the byte order chosen by isLittleEnd.
 */
using System;
using System.Linq;

namespace DraroVia
{
    public class ByteBuffer
    {
        /// <summary>
        /// Starts with room for 1024 bytes; the capacity constructor allows any size, and Append
        /// grows from there.
        /// </summary>
        public ByteBuffer() : this(1024)
        {
        }

        public ByteBuffer(int capacity)
        {
            Data = new byte[capacity];
            Cursor = 0;
        }

        public byte[] Data { get; internal set; }

        public int Cursor { get; internal set; }

        /// <summary>
        /// Grows Data to exactly len bytes, not by doubling, and copies only the first Cursor bytes
        /// into the new array, so bytes past Cursor are lost on growth. A len not above the current
        /// length does nothing, so the array never shrinks.
        /// </summary>
        public void EnsureCapacity(int len)
        {
            if (Data.Length < len)
            {
                var expanded = new byte[len];
                if (Cursor > 0)
                    Buffer.BlockCopy(Data, 0, expanded, 0, Cursor);

                Data = expanded;
            }
        }

        /// <summary>
        /// Only rewinds Cursor; the old bytes stay in Data until later writes overwrite them.
        /// </summary>
        public void Reset()
        {
            Cursor = 0;
        }

        /// <summary>
        /// A pos at or beyond Data.Length is ignored without error, leaving Cursor where it was.
        /// </summary>
        public void MoveCursor(int pos)
        {
            if (pos < Data.Length)
                Cursor = pos;
        }

        /// <summary>
        /// A write that would not fit inside Data is dropped silently instead of growing it. Cursor
        /// only moves forward, to the end of the written value: with Cursor 0, Set(10, value)
        /// leaves Cursor at 11, and a later Set at offset 2 leaves it there.
        /// </summary>
        public void Set(int offset, byte value)
        {
            var len = offset + 1;
            if (len > Data.Length)
                return;

            Data[offset] = value;
            if (Cursor < len)
                Cursor = len;
        }

        /// <summary>
        /// A char is stored as its two-byte UTF-16 code unit, the same way as a ushort.
        /// </summary>
        public void Set(int offset, char value, bool isLittleEnd = true)
        {
            var len = offset + 2;
            if (len > Data.Length)
                return;

            Data.SetBytes(offset, (ushort)value, isLittleEnd);
            if (Cursor < len)
                Cursor = len;
        }

        public void Set(int offset, short value, bool isLittleEnd = true)
        {
            var len = offset + 2;
            if (len > Data.Length)
                return;

            Data.SetBytes(offset, value, isLittleEnd);
            if (Cursor < len)
                Cursor = len;
        }

        public void Set(int offset, ushort value, bool isLittleEnd = true)
        {
            var len = offset + 2;
            if (len > Data.Length)
                return;

            Data.SetBytes(offset, value, isLittleEnd);
            if (Cursor < len)
                Cursor = len;
        }

        /// <summary>
        /// Same rule as the byte overload, with a four-byte width. On a 1024-byte buffer, Set(1020,
        /// value) fits and brings Cursor to at least 1024, while Set(1021, value) writes nothing.
        /// </summary>
        public void Set(int offset, int value, bool isLittleEnd = true)
        {
            var len = offset + 4;
            if (len > Data.Length)
                return;

            Data.SetBytes(offset, value, isLittleEnd);
            if (Cursor < len)
                Cursor = len;
        }

        public void Set(int offset, uint value, bool isLittleEnd = true)
        {
            var len = offset + 4;
            if (len > Data.Length)
                return;

            Data.SetBytes(offset, value, isLittleEnd);
            if (Cursor < len)
                Cursor = len;
        }

        public void Set(int offset, long value, bool isLittleEnd = true)
        {
            var len = offset + 8;
            if (len > Data.Length)
                return;

            Data.SetBytes(offset, value, isLittleEnd);
            if (Cursor < len)
                Cursor = len;
        }

        public void Set(int offset, ulong value, bool isLittleEnd = true)
        {
            var len = offset + 8;
            if (len > Data.Length)
                return;

            Data.SetBytes(offset, value, isLittleEnd);
            if (Cursor < len)
                Cursor = len;
        }

        public void Set(int offset, double value, bool isLittleEnd = true)
        {
            var len = offset + 8;
            if (len > Data.Length)
                return;

            Data.SetBytes(offset, value, isLittleEnd);
            if (Cursor < len)
                Cursor = len;
        }

        public void Set(int offset, float value, bool isLittleEnd = true)
        {
            var len = offset + 4;
            if (len > Data.Length)
                return;

            Data.SetBytes(offset, value, isLittleEnd);
            if (Cursor < len)
                Cursor = len;
        }

        /// <summary>
        /// isLittleEnd has no effect for a single byte. Like every Append, this first grows Data to
        /// Cursor plus the value's size, so each append past the capacity reallocates to that exact
        /// size.
        /// </summary>
        public void Append(byte value, bool isLittleEnd = true)
        {
            var len = 1;
            EnsureCapacity(Cursor + len);
            Data[Cursor] = value; 
            Cursor += len;
        }

        /// <summary>
        /// sizeof(char) is 2, so this writes the UTF-16 code unit and advances Cursor by two.
        /// </summary>
        public void Append(char value, bool isLittleEnd = true)
        {
            var len = sizeof(char);
            EnsureCapacity(Cursor + len);
            Data.SetBytes(Cursor, (ushort)value, isLittleEnd);
            Cursor += len;
        }

        public void Append(short value, bool isLittleEnd = true)
        {
            var len = sizeof(short);
            EnsureCapacity(Cursor + len);
            Data.SetBytes(Cursor, value, isLittleEnd);
            Cursor += len;
        }

        public void Append(ushort value, bool isLittleEnd = true)
        {
            var len = sizeof(ushort);
            EnsureCapacity(Cursor + len);
            Data.SetBytes(Cursor, value, isLittleEnd);
            Cursor += len;
        }

        public void Append(int value, bool isLittleEnd = true)
        {
            var len = sizeof(int);
            EnsureCapacity(Cursor + len);
            Data.SetBytes(Cursor, value, isLittleEnd);
            Cursor += len;
        }

        public void Append(uint value, bool isLittleEnd = true)
        {
            var len = sizeof(uint);
            EnsureCapacity(Cursor + len);
            Data.SetBytes(Cursor, value, isLittleEnd);
            Cursor += len;
        }

        public void Append(long value, bool isLittleEnd = true)
        {
            var len = sizeof(long);
            EnsureCapacity(Cursor + len);
            Data.SetBytes(Cursor, value, isLittleEnd);
            Cursor += len;
        }

        public void Append(ulong value, bool isLittleEnd = true)
        {
            var len = sizeof(ulong);
            EnsureCapacity(Cursor + len);
            Data.SetBytes(Cursor, value, isLittleEnd);
            Cursor += len;
        }

        public void Append(float value, bool isLittleEnd = true)
        {
            var len = sizeof(float);
            EnsureCapacity(Cursor + len);
            Data.SetBytes(Cursor, value, isLittleEnd);
            Cursor += len;
        }

        public void Append(double value, bool isLittleEnd = true)
        {
            var len = sizeof(double);
            EnsureCapacity(Cursor + len);
            Data.SetBytes(Cursor, value, isLittleEnd);
            Cursor += len;
        }

        /// <summary>
        /// Shows only the Cursor bytes in use, as two-digit uppercase hex separated by spaces;
        /// bytes 10 and 255 give "0A FF", and Cursor 0 gives an empty string.
        /// </summary>
        public string ToJoinedHexString()
        {
            return String.Join(" ", Data.Take(Cursor).Select(x => x.ToString("X2")));
        }
    }
}
