/*
 * Exception type for TCP socket failures, carrying a message and optionally the exception that
 * caused it; it is marked serializable.
 */
using System;

namespace DraroVia.Comm.Tcp
{
    [Serializable]
    public class TcpSocketException : Exception
    {
        public TcpSocketException(string message)
            : base(message)
        { }

        public TcpSocketException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
