/*
 * Drives a switch over a TCP client. Named channels read from the TotalHex sheet of an Excel file
 * each carry a byte command, and moving to a channel writes that command and reads a reply of the
 * same length. The expected order is SetCommunicator with a TcpClient, then ConfigFilePath and
 * LoadConfigFile to fill AllChannels, then StartDevice to connect, then Move, MoveAsync or Home.
 * In simulate mode start, stop, test and move succeed without touching the client. StartDevice,
 * TestDeviceConnection, LoadConfigFile and Move catch errors and return false instead.
 */
using DraroVia.Comm;
using DraroVia.Comm.Tcp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DraroVia.Device
{
    public class SwitchBase : DeviceBase
    {

        /// <summary>
        /// A communicator set through SetCommunicator is a TcpClient, so the cast holds for it;
        /// with no communicator this is null.
        /// </summary>
        public TcpClient Client
        {
            get => (TcpClient)this.Communicator;
        }

        public SwitchBase(string name) : base(name)
        {
            // Starts empty, so Move, MoveAsync and Home find no channel, rather than a null array,
            // before LoadConfigFile runs.
            AllChannels = new SwitchChannel[0];
        }

        ~SwitchBase()
        {
            // Closes the connection when the object is collected; DeviceBase's finalizer runs
            // after this one.
            this.TermDevice();
        }

        #region BindableProperty
        /// <summary>
        /// 0~215 type : string
        /// </summary>
        [BralarexProperty]
        public string PrevChannelID
        {
            get => this.GetPropertyValue<string>(nameof(PrevChannelID));
            protected set => this.SetPropertyValue(value, nameof(PrevChannelID));
        }

        
        /// <summary>
        /// 0~215 type : string
        /// </summary>
        [BralarexProperty]
        public string CurrChannelID
        {
            get => this.GetPropertyValue<string>(nameof(CurrChannelID));
            protected set => this.SetPropertyValue(value, nameof(CurrChannelID));
        }

        /// <summary>
        /// Configuration 파일 경로 0~215번까지
        /// </summary>
        [BralarexProperty]
        public string ConfigFilePath
        {
            get => this.GetPropertyValue<string>(nameof(ConfigFilePath));
            set => this.SetPropertyValue(value, nameof(ConfigFilePath));
        }

        [BralarexProperty]
        public SwitchChannel[] AllChannels
        {
            get => this.GetPropertyValue<SwitchChannel[]>(nameof(AllChannels));
            protected set => this.SetPropertyValue(value, nameof(AllChannels));
        }
        #endregion BindableProperty


        #region Method
        public override void SetCommunicator(ICommunicator comm)
        {
            // A null comm also fails this test and throws, so Communicator is never cleared
            // through this method.
            if (!(comm is TcpClient))
                throw new Exception("Communicator must be Tcp Client comm");

            SetPropertyValue(comm, nameof(Communicator));
        }

        public override bool StartDevice()
        {
            if(IsSimulate)
            {
                this.DeviceStarted = true;
                return true;
            }

            // Closes any earlier connection first, so calling StartDevice again reconnects from a
            // closed state.
            this.TermDevice();

            try
            {
                // Any exception, including a missing client, becomes a false result with
                // DeviceStarted false.
                this._Connect();
            }
            catch (Exception)
            {
                this.DeviceStarted = false;
                return false;
            }

            this.DeviceStarted = true;
            return true;
        }

        public async override Task<bool> StartDeviceAsync()
        {
            if(IsSimulate)
            {
                this.DeviceStarted = true;
                return true;
            }

            await TermDeviceAsync();

            try
            {
                await this._ConnectAsync();
            }
            catch (Exception)
            {
                this.DeviceStarted = false;
                return false;
            }

            this.DeviceStarted = true;
            return true;
        }

        public override void TermDevice()
        {
            if(IsSimulate)
            {
                DeviceStarted = false;
                return;
            }

            try
            {
                // Disconnect errors are swallowed. DeviceStarted ends false either way, so the
                // device counts as stopped even if closing failed.
                this._Disconnect();
            }
            catch (Exception) { }
            finally
            {
                DeviceStarted = false;
            }
        }

        public async override Task TermDeviceAsync()
        {
            if(IsSimulate)
            {
                DeviceStarted = false;
                return;
            }

            try
            {
                await _DisconnectAsync();
            }
            catch (Exception) { }
            finally
            {
                DeviceStarted = false;
            }
        }

        public override bool SetupDevice()
        {
            return true;
        }

        public override async Task<bool> SetupDeviceAsync()
        {
            await Task.CompletedTask;
            return true;
        }

        /// <summary>
        /// The base _TestDeviceConnection only checks that a client is assigned. On a failed check
        /// the device is stopped, so DeviceStarted is false when this returns false.
        /// </summary>
        public override bool TestDeviceConnection()
        {            
            if (IsSimulate)
                return IsConnected;

            try
            {
                _TestDeviceConnection();
            }
            catch (Exception)
            {
                TermDevice();
                return false;
            }

            return IsConnected;
        }

        public async override Task<bool> TestDeviceConnectionAsync()
        {
            if (IsSimulate)
                return IsConnected;

            try
            {
                await _TestDeviceConnectionAsync();
            }
            catch (Exception)
            {
                await TermDeviceAsync();
                return false;
            }

            return Client?.IsConnected ?? false;
        }

        public virtual bool LoadConfigFile()
        {
            try
            {
                // Any failure replaces the old channels with an empty array. This includes a null
                // result from an odd-length hex value, because ToArray on null throws.
                this.AllChannels = _LoadConfigFromFile(this.ConfigFilePath).ToArray();
            }
            catch (Exception)
            {
                this.AllChannels = new SwitchChannel[0];
                return false;
            }

            return true;
        }

        public virtual bool Move(SwitchChannel channel)
        {
            if (IsSimulate)
            {
                return true;
            }

            try
            {
                _Move(channel);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public virtual bool Move(string key)
        {
            if (IsSimulate)
            {
                return true;
            }

            // _LoadConfigFromFile stores keys upper-cased, so the argument is upper-cased too and
            // otherwise matched exactly: "port3" finds "PORT3". A null key throws here, and an
            // unknown key returns false with no device I/O.
            key = key.ToUpper();
            SwitchChannel ch = this.AllChannels.FirstOrDefault(x => x.Key == key);
            if (ch == null)
            {
                return false;
            }
            return this.Move(ch);
        }

        public virtual async Task<bool> MoveAsync(SwitchChannel channel)
        {
            // Runs the synchronous Move on the thread pool; Move already turns I/O errors into
            // false.
            return await Task.Run<bool>(() => { return Move(channel); });
        }


        public virtual async Task<bool> MoveAsync(string key)
        {
            if (IsSimulate)
            {
                return true;
            }

            key = key.ToUpper();
            SwitchChannel ch = this.AllChannels.FirstOrDefault(x => x.Key == key);
            if (ch == null)
            {
                return false;
            }
            return await this.MoveAsync(ch);
        }

        public virtual bool Home()
        {
            if (IsSimulate)
            {
                return true;
            }

            // Takes the first entry in sheet order whose key is HOME or RESET, and returns false
            // when neither was loaded.
            SwitchChannel ch = this.AllChannels.FirstOrDefault(x => x.Key == "HOME" || x.Key == "RESET");
            if (ch == null)
            {
                return false;
            }

            return this.Move(ch);
        }
        #endregion Method

        #region Protected Methods
        protected virtual void _Connect()
        {
            // StartDevice and StartDeviceAsync catch this exception and report false.
            if (this.Client == null)
                throw new ArgumentNullException("Client communicator is not assigned yet");

            this.Client.Connect();
        }

        protected virtual async Task _ConnectAsync()
        {
            if (this.Client == null)
                throw new ArgumentNullException("Client communicator is not assigned yet");

            await this.Client.ConnectAsync();
        }

        protected virtual void _Disconnect()
        {
            if (this.Client != null)
            {
                this.Client.Disconnect();
            }
        }

        protected virtual async Task _DisconnectAsync()
        {
            if (this.Client != null)
            {
                await this.Client.DisconnectAsync();
            }
        }

        /// <summary>
        /// Only checks that a client is assigned. Any exception thrown from an override makes
        /// TestDeviceConnection stop the device.
        /// </summary>
        protected virtual void _TestDeviceConnection()
        {
            if (this.Client == null)
                throw new ArgumentNullException("Client communicator is not assigned yet");
        }

        protected virtual async Task _TestDeviceConnectionAsync()
        {
            if (this.Client == null)
                throw new ArgumentNullException("Client communicator is not assigned yet");

            await Task.CompletedTask;
        }

        protected virtual IEnumerable<SwitchChannel> _LoadConfigFromFile(string path)
        {
            var info = new System.IO.FileInfo(path);
            if (!info.Exists)
                throw new ArgumentException("Config file doesn't exist at " + path);

            var channels = new List<SwitchChannel>();
            using (OfficeOpenXml.ExcelPackage excel = new OfficeOpenXml.ExcelPackage(info))
            {
                // The sheet name matches in any case; a workbook without it fails the whole load.
                var sheet = excel.Workbook.Worksheets.FirstOrDefault(x => x.Name.Equals("TotalHex", StringComparison.OrdinalIgnoreCase));
                if (sheet == null)
                {
                    throw new ArgumentException("Config file doesn't contains TotalHex sheet");
                }

                // Starts one row below the first used row, treating that row as a header. The name
                // comes from the second used column and the hex text from the third.
                for (int i = sheet.Dimension.Start.Row + 1; i <= sheet.Dimension.End.Row; i++)
                {
                    var valSwName = sheet.GetValue(i, sheet.Dimension.Start.Column + 1);
                    var valSwValue = sheet.GetValue(i, sheet.Dimension.Start.Column + 2);
                    // An empty name or empty hex cell ends reading: the rows collected so far are
                    // returned and any later rows are ignored.
                    if (valSwName == null)
                    {
                        break;
                    }

                    if (valSwValue == null)
                        return channels;

                    var hexString = valSwValue.ToString();
                    var name = valSwName.ToString();
                    if (string.IsNullOrWhiteSpace(name))
                        break;

                    if (string.IsNullOrWhiteSpace(hexString))
                        return channels;



                    List<string> hexStrings = new List<string>();
                    // An odd number of hex characters makes the whole load return null rather than
                    // a partial list, which LoadConfigFile turns into an empty channel set.
                    if (hexString.Length % 2 != 0)
                        return null;

                    // Cuts the text into two-character pairs, so "A0FF01" gives "A0", "FF" and
                    // "01", which ToHexBytes turns into Data.
                    for (int j = 0; j < hexString.Length; j += 2)
                    {
                        string hs = hexString.Substring(j, 2);
                        hexStrings.Add(hs);
                    }

                    byte[] datas = hexStrings.ToHexBytes().ToArray();

                    SwitchChannel ch = new SwitchChannel()
                    {
                        Key = name.ToUpper(),
                        Data = datas
                    };

                    channels.Add(ch);
                }
            }

            return channels;
        }

        protected virtual void _Move(SwitchChannel channel)
        {
            string key = channel.Key;
            byte[] data = channel.Data;
            try
            {
                // The reply is read into a buffer as long as the command, so a 4-byte command
                // reads 4 bytes, and the reply is not inspected further.
                this.Client.Write(data);
                byte[] read = new byte[data.Length];

                this.Client.Read(read);
            }
            catch (Exception ex)
            {
                // Logs the error and rethrows so Move can return false. The channel IDs below
                // change only after both the write and the read succeed.
                Logger.Error($"SW Move err : {ex}");
                throw;
            }

            this.PrevChannelID = this.CurrChannelID;
            this.CurrChannelID = key;
        }
        #endregion Protected Methods
    }

    /// <summary>
    /// One switch position: Key is the upper-cased name from the config sheet, and Data holds the
    /// command bytes that _Move sends.
    /// </summary>
    public class SwitchChannel
    {
        public string Key { get; set; }

        public byte[] Data { get; set; }
    }
}
