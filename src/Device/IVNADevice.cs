using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace DraroVia.Device
{
    /// <summary>
    /// Provides an interface for controlling a Vector Network Analyzer (VNA).
    /// </summary>
    /// <remarks>
    /// Most method exists both in sync and async.
    /// </remarks>
    public interface IVNADevice : IDevice
    {
        /// <summary>
        /// Gets Current State
        /// </summary>
        VnaState State { get; }

        /// <summary>
        /// Gets Last Data
        /// </summary>
        TraceCollection LastData { get; }

        /// <summary>
        /// Get Calibrets (Kit) List
        /// </summary>
        string[] MecCalkits { get; }

        /// <summary>
        /// Whether data is refreshed without an explicit UpdateData call.
        /// </summary>
        bool IsAutoUpdate { get; }

        /// <summary>
        /// Loads a state stored on the instrument under the given name; SaveState writes under the
        /// same kind of name.
        /// </summary>
        bool LoadState(string name);
        Task<bool> LoadStateAsync(string name);
        bool SaveState(string name);
        Task<bool> SaveStateAsync(string name);

        /// <summary>
        /// Applies the given state to the instrument; the boolean reports success rather than
        /// throwing.
        /// </summary>
        bool SetState(VnaState state);
        Task<bool> SetStateAsync(VnaState state);

        /// <summary>
        /// Reads the instrument's current settings back into State, the reverse direction of
        /// SetState.
        /// </summary>
        bool SyncState();
        Task<bool> SyncStateAsync();

        /// <summary>
        /// Refreshes the MecCalkits list from the instrument.
        /// </summary>
        bool UpdateMecCalkits();
        Task<bool> UpdateMecCalkitsAsync();

        /// <summary>
        /// The calkit argument is expected to be one of the names in MecCalkits, so
        /// UpdateMecCalkits normally runs first.
        /// </summary>
        bool MecCalibrate(string calkit, string stand);
        Task<bool> MecCalibrateAsync(string calkit, string stand);

        /// <summary>
        /// Electronic calibration takes no kit name, only the stand.
        /// </summary>
        bool Ecal(string stand);
        Task<bool> EcalAsync(string stand);

        /// <summary>
        /// On success, LastData holds the newly fetched traces.
        /// </summary>
        bool UpdateData();
        Task<bool> UpdateDataAsync();
    }

    /// <summary>
    /// Carries a DeviceMessage to subscribers; the sender argument is the raising device.
    /// </summary>
    public delegate void NoisyDeviceNewMessageEventHandler(object sender, DeviceMessage message);

    /// <summary>
    /// VNA Trigger Scope
    /// </summary>
    public enum VnaTriggerScopeEnum
    {
        /// <summary>
        /// Global
        /// </summary>
        Global = 0,
        /// <summary>
        /// Channel
        /// </summary>
        Channel,
    }

    /// <summary>
    /// VNA Trigger Source
    /// </summary>
    public enum VnaTriggerSourceEnum
    {
        /// <summary>
        /// VNA
        /// </summary>
        By_VNA = 0,
        /// <summary>
        /// Program
        /// </summary>
        By_Program,
    }

    /// <summary>
    /// VNA Data Type
    /// </summary>
    public enum VnaQueryDataType
    {
        /// <summary>
        /// Formatted Data
        /// </summary>
        FormattedData = 0,
        /// <summary>
        /// Corrected Data
        /// </summary>
        CorrectedData,
        /// <summary>
        /// XAXis
        /// </summary>
        XAxis,
        /// <summary>
        /// Formatted Memory Data
        /// </summary>
        FormattedMemoryData,
        /// <summary>
        /// Corrected Memory Data
        /// </summary>
        CorrectedMemoryData,
    }

    /// <summary>
    /// VNA Sweep Type
    /// </summary>
    public enum VnaSweepType
    {
        /// <summary>
        /// Linear Frequency Sweep Mode
        /// </summary>
        Linear = 0,
        /// <summary>
        /// Log Frequency Sweep Mode
        /// </summary>
        Log,
        /// <summary>
        /// Power Sweep
        /// </summary>
        Power,
        /// <summary>
        /// Continuous Wave Mode
        /// </summary>
        CW,
        /// <summary>
        /// Segmented List Frequency Sweep Mode
        /// </summary>
        Segment,
    }

    /// <summary>
    /// VNA Function Type
    /// </summary>
    public enum VnaFunctionEnum
    {
        /// <summary>
        /// Maximum Point Search
        /// </summary>
        Max = 0,
        /// <summary>
        /// Minimum Point Search
        /// </summary>
        Min,
        /// <summary>
        /// Average
        /// </summary>
        Avg,
        /// <summary>
        /// Compare Data to Math Memory
        /// </summary>
        Normal,
        /// <summary>
        /// Calculate Peak-to-Peak Value
        /// </summary>
        Ripple,
    }

    /// <summary>
    /// VNA Limit Mode
    /// </summary>
    public enum VnaLimitMode
    {
        /// <summary>
        /// Explicit zero makes None the default for an uninitialized field; Upper and Lower follow
        /// as 1 and 2, so inserting a member before them shifts any stored numeric value.
        /// </summary>
        None = 0,
        Upper,
        Lower,
    }
}
