// Stand-in for the drive maker's library Item.Ilmu.ObjectService and its drive: the enumerations and data types.
using System;
using System.Globalization;

namespace Item.Ilmu.ObjectService
{
    #region Enumerations

    /// <summary>How the service reaches the drive</summary>
    public enum ObjectServiceMode { UDP }

    /// <summary>Drive types the service can connect to</summary>
    public enum ComDeviceType { ILM1D050I }

    /// <summary>State of the connection to the drive</summary>
    public enum ComStatus { DISCONNECTED, CONNECTING, CONNECTED }

    /// <summary>State of the drive's current or last movement</summary>
    public enum MovementStatus { IDLE, MOVING, IN_POSITION, STOPPED }

    /// <summary>Kind of movement the drive runs</summary>
    public enum MovementMode { NONE, POSITIONING_MODE, ABSOLUTE_MODE, REFERENCING_MODE }

    /// <summary>How a movement command is carried out</summary>
    public enum PositioningMode { POSORDER_WITH_POSITIONING }

    /// <summary>Device commands of the drive</summary>
    public enum IlmuCmd { ENABLE, DISABLE }

    /// <summary>Direction in which referencing starts</summary>
    public enum ReferenceDirection { RIGHT }

    /// <summary>
    /// Digital inputs that must be high before the drive can be enabled. Each value is the bit mask
    /// of those inputs in the SendDigitalInputs register (DIN1 is bit 0).
    /// </summary>
    public enum ReglerFreigabeSelector { REGLERFREIGABE_DIN4_DIN5 = (1 << 3) | (1 << 4) }

    /// <summary>
    /// Registers of the drive
    /// </summary>
    public enum ComObjectType
    {
        SendPosition,
        SendStatusWord,
        SendActualSpeed,
        OutputVelocitySmooth,
        SendInfoWord,
        OutputAccelerationSmooth,
        SendDigitalInputs,
        SendActualCurrentAbsolute,
        SendMotorTemperature,
        SendPositionError,
        MaximumEndswitch,
        MinimumEndswitch,
        StartPosControlword2,
        PositionMemorySelector
    }

    /// <summary>
    /// Control word of a positioning memory
    /// </summary>
    [Flags]
    public enum PositionControlword
    {
        /// <summary>The memory may move in positive direction</summary>
        POSITIVE = 1 << 0,
        /// <summary>The memory may move in negative direction</summary>
        NEGATIVE = 1 << 1,
        /// <summary>Endpos is an absolute position, else it is relative to the start</summary>
        MOVE_ABSOLUTE = 1 << 2
    }

    /// <summary>
    /// Second control word of a positioning memory
    /// </summary>
    [Flags]
    public enum PositionControlword2
    {
        /// <summary>Switches the software end switch check off</summary>
        BIT8 = 1 << 8,
        BIT9 = 1 << 9,
        BIT10 = 1 << 10
    }

    #endregion

    #region Data types

    /// <summary>
    /// Asks for a register to be sent periodically through the RegisterChanged event
    /// </summary>
    public class SubscriptionRequest
    {
        /// <summary>The register to send</summary>
        public ComObjectType ComObject { get; set; }

        /// <summary>Time between two updates in [ms]</summary>
        public int IntervalInMS { get; set; }

        /// <summary>Whether values recorded before the subscription are sent too (no history is kept here)</summary>
        public bool SendHistory { get; set; }
    }

    /// <summary>
    /// The value of a register at one moment
    /// </summary>
    public class ComObjectValue
    {
        private readonly double Value;

        /// <summary>
        /// Constructor of the register value
        /// </summary>
        /// <param name="ComObject">The register</param>
        /// <param name="Value">Its value</param>
        internal ComObjectValue(ComObjectType ComObject, double Value)
        {
            ID = (int)ComObject;
            this.Value = Value;
        }

        /// <summary>Number of the register (a ComObjectType)</summary>
        public int ID { get; }

        /// <summary>
        /// Returns the value converted to T
        /// </summary>
        public T GetValue<T>() => (T)Convert.ChangeType(Value, typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Contents of a positioning memory
    /// </summary>
    public struct PositionInfo
    {
        /// <summary>Target in [deg], absolute or relative as the control word says</summary>
        public double Endpos { get; set; }

        /// <summary>Acceleration in [min-1/s]</summary>
        public double Accel { get; set; }

        /// <summary>Deceleration in [min-1/s]</summary>
        public double Decel { get; set; }

        /// <summary>Speed in [min-1]</summary>
        public double Speed { get; set; }

        /// <summary>Torque limit in [Nm]</summary>
        public double TorqueThreshold { get; set; }

        /// <summary>Second control word</summary>
        public PositionControlword2 Controlword2 { get; set; }

        /// <summary>Memory that follows this one</summary>
        public int Successor { get; set; }

        /// <summary>Control word</summary>
        public PositionControlword Controlword { get; set; }
    }

    #endregion
}
