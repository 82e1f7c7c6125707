/*
 * Describes how to extract one frame's payload from a received byte range and report the frame
 * length consumed.
 */
namespace DraroVia.Comm
{
    public interface IFrameDecoder
    {
        bool TryDecodeFrame(byte[] buffer, int offset, int count,
            out int frameLength, out byte[] payload, out int payloadOffset, out int payloadCount);
    }
}
