/*
 * Describes a text-command instrument link built on ICommunicator. A connect string and a timeout
 * configure it. Commands go out singly or as sequences, optionally followed by a wait for
 * completion, and numeric arrays can be sent along with a command. Typed queries return the reply
 * as a string, int, long, DIO state, double or double array.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DraroVia.Comm.Visa
{
    public interface IVisaComm : ICommunicator, INotifyPropertyChanged
    {
        string ConnectString { get; set; }
        TimeSpan Timeout { get; set; }
        void SendCommand(string command);
        void SendCommand(IEnumerable<string> commands);
        void WaitUntilDone();
        void WaitUntilDone(TimeSpan timeout);
        void SendCommandAndWaitUntilDone(string command);
        void SendCommandAndWaitUntilDone(IEnumerable<string> commands);
        void SendCommandAndWaitUntilDone(string command, TimeSpan timeout);
        void SendCommandAndWaitUntilDone(IEnumerable<string> commands, TimeSpan timeout);

        void SendData(string command, double[] data);
        /// <summary>
        /// The offset and size arguments select which slice of the data array is sent.
        /// </summary>
        void SendData(string command, double[] data, int offset, int size);
        void SendData(IEnumerable<string> commands, double[] data);
        void SendData(IEnumerable<string> commands, double[] data, int offset, int size);
        string QueryString(string command);
        string QueryString(IEnumerable<string> commands);
        int QueryInt(string command);
        int QueryInt(IEnumerable<string> commands);
        long QueryLong(string command);
        long QueryLong(IEnumerable<string> commands);
        DIO QueryDIO(string command);
        DIO QueryDIO(IEnumerable<string> commands);
        double QueryDouble(string command);
        double QueryDouble(IEnumerable<string> commands);
        /// <summary>
        /// Returns a whole array of doubles from one query rather than a single value.
        /// </summary>
        double[] QueryDoubleBlock(string command);
        double[] QueryDoubleBlock(IEnumerable<string> commands);

        bool NeedsLogMessages { get; set; }
    }
}
