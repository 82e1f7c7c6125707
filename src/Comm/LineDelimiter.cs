using System.Text;

namespace DraroVia.Comm
{
    /// <summary>
    /// The bytes that end one line-based frame.
    /// </summary>
    public class LineDelimiter
    {
        public static readonly LineDelimiter CRLF = new LineDelimiter("\r\n");

        public LineDelimiter(string delimiter)
        {
            this.DelimiterBytes = Encoding.UTF8.GetBytes(delimiter);
        }

        public byte[] DelimiterBytes { get; private set; }
    }
}
