using System;
using System.Collections.Generic;

namespace DraroVia.Comm
{
    /// <summary>
    /// A pool of chunkSize-byte buffers cut from larger segments of segmentChunks chunks each. The
    /// pool starts with initialSegments segments and adds one whenever it runs empty.
    /// </summary>
    public class SegmentBufferManager : ISegmentBufferManager
    {
        private readonly object _Lock = new object();
        private readonly int _SegmentChunks;
        private readonly int _ChunkSize;
        private readonly List<byte[]> _Segments = new List<byte[]>();
        private readonly Stack<ArraySegment<byte>> _Free = new Stack<ArraySegment<byte>>();

        public SegmentBufferManager(int segmentChunks, int chunkSize, int initialSegments)
        {
            if (segmentChunks <= 0)
                throw new ArgumentException("Segment chunk count must be positive", nameof(segmentChunks));
            if (chunkSize <= 0)
                throw new ArgumentException("Chunk size must be positive", nameof(chunkSize));
            if (initialSegments < 0)
                throw new ArgumentException("Initial segment count can't be negative", nameof(initialSegments));

            this._SegmentChunks = segmentChunks;
            this._ChunkSize = chunkSize;
            for (int i = 0; i < initialSegments; i++)
                this._AddSegment();
        }

        public ArraySegment<byte> BorrowBuffer()
        {
            lock (this._Lock)
            {
                if (this._Free.Count == 0)
                    this._AddSegment();
                return this._Free.Pop();
            }
        }

        public IEnumerable<ArraySegment<byte>> BorrowBuffers(int count)
        {
            var buffers = new ArraySegment<byte>[count];
            for (int i = 0; i < count; i++)
                buffers[i] = this.BorrowBuffer();
            return buffers;
        }

        /// <summary>
        /// Only a chunk of one of this pool's segments goes back; anything else is ignored.
        /// </summary>
        public void ReturnBuffer(ArraySegment<byte> buffer)
        {
            lock (this._Lock)
            {
                if (buffer.Count == this._ChunkSize && this._Segments.Contains(buffer.Array))
                    this._Free.Push(buffer);
            }
        }

        public void ReturnBuffers(IEnumerable<ArraySegment<byte>> buffers)
        {
            foreach (var buffer in buffers)
                this.ReturnBuffer(buffer);
        }

        public void ReturnBuffers(params ArraySegment<byte>[] buffers)
        {
            this.ReturnBuffers((IEnumerable<ArraySegment<byte>>)buffers);
        }

        /// <summary>
        /// Drops every segment; buffers still borrowed are no longer taken back, and the next
        /// borrow starts a new segment.
        /// </summary>
        public void RetractAll()
        {
            lock (this._Lock)
            {
                this._Free.Clear();
                this._Segments.Clear();
            }
        }

        private void _AddSegment()
        {
            var segment = new byte[this._SegmentChunks * this._ChunkSize];
            this._Segments.Add(segment);
            for (int i = this._SegmentChunks - 1; i >= 0; i--)
                this._Free.Push(new ArraySegment<byte>(segment, i * this._ChunkSize, this._ChunkSize));
        }
    }
}
