/*
 * Equipment states, with Unknown as the zero default followed by Ready, Busy and Error.
 */
namespace DraroVia
{
    public enum EquStateEnum
    {
        Unknown = 0,
        Ready,
        Busy,
        Error,
    }
}
