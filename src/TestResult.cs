/*
 * Test outcome, with Fail as the zero default followed by Pass and Error.
 */
namespace DraroVia
{
    public enum TestResult
    {
        Fail = 0,
        Pass,
        Error,
    }
}
