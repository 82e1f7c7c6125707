/*
 * Describes how to check a received byte range and return an integer validation result.
 */
namespace DraroVia.Comm
{
    public interface IFrameValidator
    {
        int ValidateFrame(byte[] buffer, int offset, int count);
    }
}
