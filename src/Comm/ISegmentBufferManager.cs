/*
 * Describes lending pieces of pooled byte arrays as segments: borrow one or several, return them
 * singly or in groups, and retract every lent segment at once.
 */
using System;
using System.Collections.Generic;

namespace DraroVia.Comm
{
    public interface ISegmentBufferManager
    {
        ArraySegment<byte> BorrowBuffer();
        IEnumerable<ArraySegment<byte>> BorrowBuffers(int count);
        void ReturnBuffer(ArraySegment<byte> buffer);
        void ReturnBuffers(IEnumerable<ArraySegment<byte>> buffers);
        void ReturnBuffers(params ArraySegment<byte>[] buffers);
        void RetractAll();
    }
}
