/*
 * Pairs one frame encoder with one frame decoder for a protocol.
 */
using System.Text;

namespace DraroVia.Comm
{
    public interface IFrameBuilder
    {
        IFrameEncoder Encoder { get; }
        IFrameDecoder Decoder { get; }
    }
}
