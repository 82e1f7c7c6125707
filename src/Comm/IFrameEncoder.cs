/*
 * Describes how to wrap a payload byte range into an outgoing frame buffer.
 */
namespace DraroVia.Comm
{
    public interface IFrameEncoder
    {
        void EncodeFrame(byte[] payload, int offset, int count,
            out byte[] frameBuffer, out int frameBufferOffset, out int frameBufferLength);
    }
}
