/*
 * Base for instrument drivers that talk over a VISA communicator with SCPI-style text commands
 * such as *IDN? and :SYSTem:ERRor?. The send, wait, start, stop, connection-test and error-query
 * members check IsSimulate first and, when it is set, report success without touching the
 * communicator. Otherwise they catch communicator exceptions and turn them into a false result.
 * StartDevice sets the start-up order: TermDevice, then _Connect, _UpdateIDN and
 * _UpdateParameters, and it sets DeviceStarted only when all of them succeed. The virtual members
 * report success with empty or zero outputs, and the abstract members leave channel, trace, data,
 * trigger and file handling to derived drivers.
 */
#region USING

using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml.Serialization;

using DraroVia.Comm;
using DraroVia.Comm.Visa;

#endregion

namespace DraroVia.Device
{
  public abstract class VnaBase : DeviceBase
  {
    #region PROPERTY

    /// <summary>
    /// Casts Communicator directly. SetCommunicator accepts only an IVisaComm, so the cast holds
    /// for any value stored through it.
    /// </summary>
    public IVisaComm VisaComm { get { return (IVisaComm)this.Communicator; } }

    [BralarexProperty()]
    public int PortCount { get { return GetPropertyValue<int>(); } protected set { this.SetPropertyValue(value); } }
    [BralarexProperty()]
    public double MinFreq { get { return GetPropertyValue<double>(); } protected set { this.SetPropertyValue(value); } }
    [BralarexProperty()]
    public double MaxFreq { get { return GetPropertyValue<double>(); } protected set { this.SetPropertyValue(value); } }

    #endregion

    public VnaBase(string name) : base(name)
    {

    }

    #region BASIC

    /// <summary>
    /// Sends one command. Any communicator exception becomes false, so callers get no error detail.
    /// </summary>
    public bool SendCommand(string command)
    {
      if (this.IsSimulate) { return true; }

      try
      {
        this.VisaComm.SendCommand(command);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public bool SendCommand(IEnumerable<string> commands)
    {
      if (this.IsSimulate) { return true; }

      try
      {
        this.VisaComm.SendCommand(commands);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Like SendCommand, but also waits for the instrument to finish, as
    /// IVisaComm.SendCommandAndWaitUntilDone does. The overloads below add a command list, a
    /// timeout, or both, and pass them straight through.
    /// </summary>
    public bool SendCommandAndWaitUntilDone(string command)
    {
      if (this.IsSimulate) { return true; }

      try
      {
        this.VisaComm.SendCommandAndWaitUntilDone(command);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public bool SendCommandAndWaitUntilDone(IEnumerable<string> commands)
    {
      if (this.IsSimulate) { return true; }

      try
      {
        this.VisaComm.SendCommandAndWaitUntilDone(commands);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public bool SendCommandAndWaitUntilDone(string command, TimeSpan timeout)
    {
      if (this.IsSimulate) { return true; }

      try
      {
        this.VisaComm.SendCommandAndWaitUntilDone(command, timeout);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public bool SendCommandAndWaitUntilDone(IEnumerable<string> commands, TimeSpan timeout)
    {
      if (this.IsSimulate) { return true; }

      try
      {
        this.VisaComm.SendCommandAndWaitUntilDone(commands, timeout);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Waits on the communicator without sending anything. The next overload passes a timeout
    /// through.
    /// </summary>
    public bool WaitUntilDone()
    {
      if (this.IsSimulate) { return true; }

      try
      {
        this.VisaComm.WaitUntilDone();
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public bool WaitUntilDone(TimeSpan timeout)
    {
      if (this.IsSimulate) { return true; }

      try
      {
        this.VisaComm.WaitUntilDone(timeout);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    #endregion

    #region DEVICE

    public override void SetCommunicator(ICommunicator comm)
    {
      // A null comm also fails this test, so null is rejected with the same exception.
      if (!(comm is IVisaComm))
      {
        throw new Exception("Communicator must be visa comm");
      }

      base.SetPropertyValue(comm, "Communicator");
    }

    public override bool StartDevice()
    {
      if (this.IsSimulate)
      {
        this.DeviceStarted = true;
        return true;
      }

      // Drops any earlier connection first. This also clears DeviceStarted, so if any step below
      // fails the device stays marked as not started.
      this.TermDevice();

      //
      // 0. connect to device
      //
      if (this._Connect() == false)
      {
        return false;
      }

      //
      // 1. get ID
      //
      if (this._UpdateIDN() == false)
      {
        return false;
      }

      //
      // 2. get parameters
      //
      if (this._UpdateParameters() == false)
      {
        return false;
      }

      this.DeviceStarted = true;
      return true;
    }

    /// <summary>
    /// Disconnect errors are swallowed so that DeviceStarted is still cleared afterwards.
    /// </summary>
    public override void TermDevice()
    {
      if (this.IsSimulate)
      {
        this.DeviceStarted = false;
        return;
      }

      if (this.VisaComm != null)
      {
        try
        {
          this.VisaComm.Disconnect();
        }
        catch (Exception) { }
      }

      this.DeviceStarted = false;
    }

    public override bool SetupDevice()
    {
      return true;
    }

    /// <summary>
    /// In simulation this reports IsConnected. Otherwise it needs a connected communicator and
    /// re-reads *IDN?. It fails when the reply can't be parsed or when the result differs from Info
    /// under DeviceInfo's != operator.
    /// </summary>
    public override bool TestDeviceConnection()
    {
      if (this.IsSimulate)
      {
        return this.IsConnected;
      }

      if (this.VisaComm == null || this.VisaComm.IsConnected == false)
      {
        return false;
      }

      DeviceInfo fetchInfo;

      if (this._FetchDeviceInfo(out fetchInfo) == false)
      {
        return false;
      }

      if (this.Info != fetchInfo)
      {
        return false;
      }

      return true;
    }
    #endregion

    #region BASIC PROPERTIES

    /// <summary>
    /// Drains the instrument error queue by repeating :SYSTem:ERRor?. It stops at the first reply
    /// containing "no error", compared case-insensitively.
    /// </summary>
    public virtual bool QueryErrors(out string[] errors)
    {
      if (this.IsSimulate)
      {
        errors = new string[0];
        return true;
      }

      try
      {
        List<string> errs = new List<string>();
        string err;
        // The closing "no error" reply is not added, so an empty queue gives an empty array rather
        // than null.
        while (!(err = this.VisaComm.QueryString(":SYSTem:ERRor?")).ToLower().Contains("no error"))
        {
          errs.Add(err);
        }
        errors = errs.ToArray();
        return true;
      }
      catch (Exception)
      {
        // Errors already read before the exception are dropped along with the failure.
        errors = null;
        return false;
      }
    }

    /// <summary>
    /// The defaults from here on report success and give empty or zero outputs. Derived drivers
    /// override the ones their instrument supports.
    /// </summary>
    public virtual bool SetupFormat()
    {
      return true;
    }

    public virtual bool QueryMarkerValue(int chID, int measID, int mkID, out double y)
    {
      y = 0.0;
      return true;
    }

    public virtual bool QueryMarkerValue(int chID, int measID, int mkID, out double x, out double y)
    {
      x = 0;
      y = 0.0;
      return true;
    }

    /// <summary>
    /// By default a single channel with ID "1" is reported.
    /// </summary>
    public virtual bool GetChannelIDs(out string[] IDs)
    {
      IDs = new string[] { "1" }; // override this method

      return true;
    }

    public virtual bool LoadState(params string[] pathItems)
    {
      return true;
    }

    public virtual bool SaveState(params string[] pathItems)
    {
      return true;
    }

    public virtual bool ListMecCalKits(int chID, out List<string> calkits)
    {
      calkits = new List<string>();
      return true;
    }

    public virtual bool SelectMecCalKits(int chID, int calkit)
    {
      return true;
    }

    public virtual bool MecCalibrate(int chID, string standard)
    {
      return true;
    }

    public virtual bool ECal(int chID, string standard)
    {
      return true;
    }


    #endregion

    #region ABSTRACT METHODS

    public abstract bool LoadFile(params string[] paths);

    public abstract bool SaveFile(params string[] paths);

    public abstract bool HoldAllChannels();

    public abstract bool SetupTrigger(VnaTrigger trigger);

    public abstract bool SetupDisplay(VnaDisplay display);

    public abstract bool SetTraceMeasurement(int chID, int trID, SParameterEnum para, SParameterFormatEnum format);

    public abstract bool SetTraceFormat(int chID, int trID, SParameterFormatEnum format);

    public abstract bool SetCorrection(int chID, DIO enable);

    public abstract bool QueryData(int chID, int trID, VnaQueryDataType dataType, out double[] data);

    public abstract bool QueryData(VnaTrace trace, VnaQueryDataType dataType, out double[] data);

    public abstract bool WriteData(int chID, int trID, VnaQueryDataType dataType, double[] data);

    public abstract bool TriggerOnceAndWaitUntilDone(int chID);

    public abstract bool TriggerOnceAndWaitUntilDone(int chID, TimeSpan timeout);

    public abstract bool SetState(VnaState state);

    public abstract bool SetChannel(VnaChannel channel);

    public abstract bool SetTrace(int chID, VnaTrace trace);

    public abstract bool SyncState(out VnaState state);

    public abstract bool SyncChannel(int chID, out VnaChannel channel);

    public abstract bool SyncTrace(int chID, int trID, out VnaTrace trace);

    #endregion

    #region PROTECTED

    /// <summary>
    /// With no communicator, StartDevice fails at step 0.
    /// </summary>
    protected virtual bool _Connect()
    {
      if (this.VisaComm == null)
      {
        return false;
      }

      try
      {
        this.VisaComm.Connect();
      }
      catch (Exception)
      {
        return false;
      }

      return true;
    }

    protected virtual void _Disconnect()
    {
      if (this.VisaComm != null)
      {
        try
        {
          this.VisaComm.Disconnect();
        }
        catch (Exception) { }
      }
    }

    /// <summary>
    /// Splits the *IDN? reply on commas into four fields. A reply with fewer than four fields
    /// throws inside the try and yields false with a null info. Fields past the fourth are ignored,
    /// and no field is trimmed.
    /// </summary>
    protected virtual bool _FetchDeviceInfo(out DeviceInfo info)
    {
      try
      {
        // Example: a reply of "A,B,C,D" gives Vender A, Model B, SN C and Version D.
        var items = this.VisaComm.QueryString("*IDN?").Split(',');
        info = new DeviceInfo()
        {
          Vender = items[0],
          Model = items[1],
          SN = items[2],
          Version = items[3],
        };
      }
      catch (Exception)
      {
        info = null;
        return false;
      }

      return true;
    }

    /// <summary>
    /// Copies the fetched fields into the existing Info object instead of replacing it, so Info
    /// must already be set.
    /// </summary>
    protected virtual bool _UpdateIDN()
    {
      DeviceInfo fetchInfo;

      if (this._FetchDeviceInfo(out fetchInfo) == false)
      {
        return false;
      }

      this.Info.Vender = fetchInfo.Vender;
      this.Info.Model = fetchInfo.Model;
      this.Info.SN = fetchInfo.SN;
      this.Info.Version = fetchInfo.Version;
      return true;
    }

    /// <summary>
    /// Step 2 of StartDevice. The base reads nothing; PortCount, MinFreq and MaxFreq have protected
    /// setters that derived drivers can assign here.
    /// </summary>
    protected virtual bool _UpdateParameters()
    {
      return true;
    }

    /// <summary>
    /// Doubles each single quote so the value can sit inside a single-quoted SCPI string, e.g. a'b
    /// becomes a''b. A null value gives null.
    /// </summary>
    protected static string EscapeScpiString(string value)
    {
      return value?.Replace("'", "''");
    }
    #endregion
  }
}
