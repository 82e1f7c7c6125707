using System;

namespace DraroVia.Comm
{
    /// <summary>
    /// Encodes commands using line-based frame.
    /// </summary>
    public sealed class LineBasedFrameEncoder : IFrameEncoder
    {
        private readonly LineDelimiter _delimiter;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public LineBasedFrameEncoder()
            : this(LineDelimiter.CRLF)
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="delimiter"></param>
        public LineBasedFrameEncoder(LineDelimiter delimiter)
        {
            if (delimiter == null)
                throw new ArgumentNullException(nameof(delimiter));
            _delimiter = delimiter;
        }

        /// <summary>
        /// Gets line delimiter.
        /// </summary>
        public LineDelimiter LineDelimiter
        {
            get { return _delimiter; }
        }

        /// <summary>
        /// Always allocates a new buffer of count plus the delimiter length, with the payload first
        /// and the delimiter after it. For example, a 5-byte payload with a 2-byte delimiter gives
        /// a 7-byte frame with offset 0.
        /// </summary>
        public void EncodeFrame(byte[] payload, int offset, int count, out byte[] frameBuffer, out int frameBufferOffset, out int frameBufferLength)
        {
            frameBuffer = new byte[count + _delimiter.DelimiterBytes.Length];
            Array.Copy(payload, offset, frameBuffer, 0, count);
            Array.Copy(_delimiter.DelimiterBytes, 0, frameBuffer, count, _delimiter.DelimiterBytes.Length);
            frameBufferOffset = 0;
            frameBufferLength = frameBuffer.Length;
        }
    }

    /// <summary>
    /// Decodes commands using line-based frame.
    /// </summary>
    public sealed class LineBasedFrameDecoder : IFrameDecoder
    {
        private readonly LineDelimiter _delimiter;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public LineBasedFrameDecoder()
            : this(LineDelimiter.CRLF)
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="delimiter"></param>
        public LineBasedFrameDecoder(LineDelimiter delimiter)
        {
            if (delimiter == null)
                throw new ArgumentNullException(nameof(delimiter));

            _delimiter = delimiter;
        }

        /// <summary>
        /// Gets line delimiter.
        /// </summary>
        public LineDelimiter LineDelimiter
        {
            get { return _delimiter; }
        }

        /// <summary>
        /// Finds the first delimiter only. The payload points into the caller's buffer and is not
        /// copied, so it is valid only while that buffer is unchanged. frameLength includes the
        /// delimiter, so the caller advances by it.
        /// </summary>
        public bool TryDecodeFrame(byte[] buffer, int offset, int count, out int frameLength, out byte[] payload, out int payloadOffset, out int payloadCount)
        {
            frameLength = 0;
            payload = null;
            payloadOffset = 0;
            payloadCount = 0;

            // A buffer shorter than the delimiter cannot hold a complete frame.
            if (count < _delimiter.DelimiterBytes.Length)
                // Not enough data.
                return false;

            var delimiter = _delimiter.DelimiterBytes;
            var found = false;
            for (var i = 0; i < count; i++)
            {
                for (var k = 0; k < delimiter.Length; k++)
                {
                    // The bounds check makes a delimiter that is cut off at the end of the buffer
                    // count as not found, so the caller waits for more bytes instead of reading
                    // past count.
                    if ((i + k) < count && buffer[offset + i + k] == delimiter[k])
                        found = true;
                    else
                    {
                        found = false;
                        break;
                    }
                }
                if (!found)
                    continue;
                frameLength = i + delimiter.Length;
                payload = buffer;
                // payloadOffset is the caller's offset, and payloadCount is measured from it.
                payloadOffset = offset;
                payloadCount = i;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Pairs the line-based encoder and decoder of one delimiter, CRLF by default.
    /// </summary>
    public sealed class LineBasedFrameBuilder : IFrameBuilder
    {
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public LineBasedFrameBuilder()
            : this(LineDelimiter.CRLF)
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="delimiter"></param>
        public LineBasedFrameBuilder(LineDelimiter delimiter)
        {
            this.Encoder = new LineBasedFrameEncoder(delimiter);
            this.Decoder = new LineBasedFrameDecoder(delimiter);
        }

        public IFrameEncoder Encoder { get; private set; }

        public IFrameDecoder Decoder { get; private set; }
    }
}
