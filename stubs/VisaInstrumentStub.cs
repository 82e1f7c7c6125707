// STAND-IN: replaces a VISA library session and the network analyzer behind it, neither of which can
// be had here. It measures nothing: it keeps what it is sent and answers from that, or from what the
// caller gave it with Reply. Not a defect; see the README.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DraroVia;
using DraroVia.Comm.Visa;

namespace Stubs
{
    /// <summary>
    /// An in-process IVisaComm. "HEADER args" stores args under HEADER (trimmed, leading ':' dropped,
    /// upper-cased); "HEADER?" or "HEADER? args" answers what is stored under the same key (args
    /// included), else what Reply gave, else "0". A message may hold several commands split by ';'.
    /// </summary>
    public class VisaInstrumentStub : IVisaComm
    {
        private const string ErrorQuery = "SYSTEM:ERROR";
        private readonly string _Identity;
        private readonly Dictionary<string, string> _Stored = new Dictionary<string, string>();
        private readonly Dictionary<string, double[]> _StoredBlocks = new Dictionary<string, double[]>();
        private readonly Dictionary<string, string> _Replies = new Dictionary<string, string>();
        private readonly Dictionary<string, double[]> _ReplyBlocks = new Dictionary<string, double[]>();
        private readonly Queue<string> _Errors = new Queue<string>();
        private bool _IsConnected;

        /// <param name="identity">What *IDN? returns, e.g. "Keysight Technologies,E5071C,MY46100001,B.13.10".</param>
        public VisaInstrumentStub(string identity)
        {
            this._Identity = identity;
        }

        /// <summary>
        /// Every command and query handled, in order, as it was sent.
        /// </summary>
        public List<string> Log { get; } = new List<string>();

        public string ConnectString { get; set; }
        public TimeSpan Timeout { get; set; }
        public bool NeedsLogMessages { get; set; }

        public bool IsConnected
        {
            get { return this._IsConnected; }
            private set
            {
                if (this._IsConnected == value)
                    return;
                this._IsConnected = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnected)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The answer to a query; a reply to ":SYSTem:ERRor?" is queued as one more error instead.
        /// </summary>
        public void Reply(string query, string text)
        {
            var key = Key(query);
            if (key == ErrorQuery)
                this._Errors.Enqueue(text);
            else
                this._Replies[key] = text;
        }

        /// <summary>
        /// The numbers a block query answers.
        /// </summary>
        public void Reply(string query, double[] data)
        {
            this._ReplyBlocks[Key(query)] = data;
        }

        public void Connect() => this.IsConnected = true;
        public Task ConnectAsync() { this.Connect(); return Task.CompletedTask; }
        public void Disconnect() => this.IsConnected = false;
        public Task DisconnectAsync() { this.Disconnect(); return Task.CompletedTask; }
        public void ClearBuffer() => this._CheckConnected();
        public Task ClearBufferAsync() { this.ClearBuffer(); return Task.CompletedTask; }

        public void SendCommand(string command) => this._Handle(command);
        public void SendCommand(IEnumerable<string> commands) { foreach (var c in commands) this._Handle(c); }
        public void WaitUntilDone() => this.QueryString("*OPC?");
        public void WaitUntilDone(TimeSpan timeout) => this.WaitUntilDone();
        public void SendCommandAndWaitUntilDone(string command) { this.SendCommand(command); this.WaitUntilDone(); }
        public void SendCommandAndWaitUntilDone(IEnumerable<string> commands) { this.SendCommand(commands); this.WaitUntilDone(); }
        public void SendCommandAndWaitUntilDone(string command, TimeSpan timeout) => this.SendCommandAndWaitUntilDone(command);
        public void SendCommandAndWaitUntilDone(IEnumerable<string> commands, TimeSpan timeout) => this.SendCommandAndWaitUntilDone(commands);

        public void SendData(string command, double[] data) => this.SendData(command, data, 0, data.Length);

        /// <summary>
        /// Commands before the last ';' are handled as usual; the numbers are stored under the last
        /// one's key.
        /// </summary>
        public void SendData(string command, double[] data, int offset, int size)
        {
            this._StoredBlocks[Key(this._HandleAllButLast(command))] = data.Skip(offset).Take(size).ToArray();
        }

        public void SendData(IEnumerable<string> commands, double[] data) => this.SendData(commands, data, 0, data.Length);
        public void SendData(IEnumerable<string> commands, double[] data, int offset, int size) { foreach (var c in commands) this.SendData(c, data, offset, size); }

        public string QueryString(string command) => this._Handle(command);
        public string QueryString(IEnumerable<string> commands) => commands.Select(this._Handle).LastOrDefault();
        public int QueryInt(string command) => (int)ParseNumber(this.QueryString(command));
        public int QueryInt(IEnumerable<string> commands) => (int)ParseNumber(this.QueryString(commands));
        public long QueryLong(string command) => (long)ParseNumber(this.QueryString(command));
        public long QueryLong(IEnumerable<string> commands) => (long)ParseNumber(this.QueryString(commands));
        public DIO QueryDIO(string command) => this.QueryString(command).Trim().ToDIO();
        public DIO QueryDIO(IEnumerable<string> commands) => this.QueryString(commands).Trim().ToDIO();
        public double QueryDouble(string command) => ParseNumber(this.QueryString(command));
        public double QueryDouble(IEnumerable<string> commands) => ParseNumber(this.QueryString(commands));

        /// <summary>
        /// The numbers stored or replied under the query's key, else its text as comma-separated
        /// numbers; with neither it throws, as no measurement is invented.
        /// </summary>
        public double[] QueryDoubleBlock(string command)
        {
            var query = this._HandleAllButLast(command);
            var key = Key(query);
            if (this._StoredBlocks.TryGetValue(key, out var data) || this._ReplyBlocks.TryGetValue(key, out data))
                return data;
            if (this._Stored.TryGetValue(key, out var text) || this._Replies.TryGetValue(key, out text))
                return text.Split(',').Select(ParseNumber).ToArray();
            throw new InvalidOperationException("No data for " + query.Trim());
        }

        public double[] QueryDoubleBlock(IEnumerable<string> commands) => commands.Select(this.QueryDoubleBlock).LastOrDefault();

        /// <summary>
        /// Handles each ';'-separated command in turn and returns the last query's answer.
        /// </summary>
        private string _Handle(string message)
        {
            string answer = null;
            foreach (var part in message.Split(';'))
            {
                if (part.Trim().Length == 0)
                    continue;
                this._CheckConnected();
                this.Log.Add(part.Trim());
                answer = this._HandleOne(part);
            }
            return answer;
        }

        /// <summary>
        /// Handles the commands before the last ';' and logs the last one, which is returned for
        /// the caller to handle.
        /// </summary>
        private string _HandleAllButLast(string message)
        {
            var parts = message.Split(';');
            this._Handle(string.Join(";", parts.Take(parts.Length - 1)));
            this._CheckConnected();
            this.Log.Add(parts.Last().Trim());
            return parts.Last();
        }

        private string _HandleOne(string command)
        {
            var text = command.Trim();
            var space = text.IndexOfAny(new[] { ' ', '\t' });
            var header = space < 0 ? text : text.Substring(0, space);
            var args = space < 0 ? "" : text.Substring(space + 1).Trim();

            if (!header.EndsWith("?"))
            {
                if (header.Equals("*RST", StringComparison.OrdinalIgnoreCase))
                {
                    this._Stored.Clear();
                    this._StoredBlocks.Clear();
                }
                else
                    this._Stored[Key(header)] = args;
                return null;
            }

            var key = Key(text);
            if (key == "*IDN")
                return this._Identity;
            if (key == "*OPC")
                return "1";
            if (key == ErrorQuery)
                return this._Errors.Count > 0 ? this._Errors.Dequeue() : "+0,\"No error\"";
            if (this._Stored.TryGetValue(key, out var stored))
                return stored;
            if (this._Replies.TryGetValue(key, out var reply))
                return reply;
            return "0";
        }

        /// <summary>
        /// Header trimmed, leading ':' and trailing '?' dropped, upper-cased; args, if any, follow
        /// after one space as they were sent.
        /// </summary>
        private static string Key(string command)
        {
            var text = command.Trim();
            var space = text.IndexOfAny(new[] { ' ', '\t' });
            var header = (space < 0 ? text : text.Substring(0, space)).TrimStart(':').TrimEnd('?').ToUpperInvariant();
            var args = space < 0 ? "" : text.Substring(space + 1).Trim();
            return args.Length == 0 ? header : header + " " + args;
        }

        private static double ParseNumber(string text)
        {
            return double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private void _CheckConnected()
        {
            if (!this.IsConnected)
                throw new InvalidOperationException("VISA session is not open");
        }
    }
}
