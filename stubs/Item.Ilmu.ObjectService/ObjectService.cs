// Stand-in for the drive maker's library Item.Ilmu.ObjectService and its drive: the service, with a
// simulated drive kept in this process. It sends nothing over the network.
using Item.Ilmu.ObjectService.Logger;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Item.Ilmu.ObjectService
{
    /// <summary>
    /// Connects to a drive and sends it commands. The drive is simulated: its registers, positioning
    /// memories, errors and movements are kept in this object.
    /// </summary>
    public class ObjectService
    {
        #region Constants

        /// <summary>Time step of a simulated movement in [ms]</summary>
        private const int StepInMS = 20;

        /// <summary>Number of positioning memories</summary>
        private const int MemoryCount = 16;

        /// <summary>Degrees per second that a speed of 1 min-1 gives</summary>
        private const double DegreesPerSecondPerRpm = 6;

        #endregion

        #region Member variables

        /// <summary>
        /// Current value of each register. It is locked whenever the drive's state is read or changed.
        /// </summary>
        private readonly Dictionary<ComObjectType, double> Registers = new Dictionary<ComObjectType, double>();

        private readonly PositionInfo[] Memories = new PositionInfo[MemoryCount];

        /// <summary>Texts of the errors the drive holds</summary>
        private readonly List<string> Errors = new List<string>();

        private readonly List<SubscriptionRequest> Subscriptions = new List<SubscriptionRequest>();

        private readonly List<Timer> SubscriptionTimers = new List<Timer>();

        /// <summary>Digital inputs that ENABLE needs</summary>
        private ReglerFreigabeSelector Clearance;

        private bool Enabled;

        private bool Referenced;

        /// <summary>Cancels the running movement; null while the drive stands still</summary>
        private CancellationTokenSource Motion;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor of the service
        /// </summary>
        /// <param name="Mode">How the drive is reached (only UDP)</param>
        /// <param name="Logging">Which messages are logged (only All: every command)</param>
        /// <param name="enableScanner">Whether drives are searched on the network (no scanner here)</param>
        public ObjectService(ObjectServiceMode Mode, LoggingMode Logging, bool enableScanner)
        {
            foreach (ComObjectType ComObject in Enum.GetValues<ComObjectType>()) Registers[ComObject] = 0;
            // DIN4 and DIN5 are wired high. The drive has no load, so current and position error stay zero.
            Registers[ComObjectType.SendDigitalInputs] = (int)ReglerFreigabeSelector.REGLERFREIGABE_DIN4_DIN5;
            Registers[ComObjectType.SendMotorTemperature] = 25;
            Registers[ComObjectType.MinimumEndswitch] = -180;
            Registers[ComObjectType.MaximumEndswitch] = 180;
        }

        #endregion

        #region Events and properties

        /// <summary>A connection was established</summary>
        public event Action<ObjectService> Connected;

        /// <summary>The connection was closed</summary>
        public event Action<ObjectService> Disconnected;

        /// <summary>ComStatus has changed</summary>
        public event Action<ObjectService> ConnectStatusChanged;

        /// <summary>MovementStatus or MovementMode has changed</summary>
        public event Action<ObjectService> MovementStatusChanged;

        /// <summary>A command has ended; the message holds its code</summary>
        public event Action<ObjectService, LogMessageEventArgs> LogMessage;

        /// <summary>A subscribed register is sent</summary>
        public event Action<ObjectService, ComObjectValue> RegisterChanged;

        /// <summary>The drive's error list has changed</summary>
        public event Action<ObjectService, List<string>> ErrorsReported;

        /// <summary>State of the connection</summary>
        public ComStatus ComStatus { get; private set; }

        /// <summary>Whether a drive is connected</summary>
        public bool IsConnected => ComStatus == ComStatus.CONNECTED;

        /// <summary>State of the current or last movement</summary>
        public MovementStatus MovementStatus { get; private set; }

        /// <summary>Kind of the current or last movement</summary>
        public MovementMode MovementMode { get; private set; }

        #endregion

        #region Connection

        /// <summary>
        /// Connects to the drive; an open connection is closed first
        /// </summary>
        /// <param name="DeviceType">Type of the drive</param>
        /// <param name="Address">IP address of the drive</param>
        /// <param name="Port">UDP port of the drive</param>
        /// <param name="SerialNumber">Serial number of the drive, or AUTO for the one that answers</param>
        public Task<LogErrorCodes> ConnectAsync(ComDeviceType DeviceType, string Address, int Port, string SerialNumber)
        {
            Disconnect();
            SetComStatus(ComStatus.CONNECTING);
            SetComStatus(ComStatus.CONNECTED);
            Subscriptions.ForEach(StartSubscription);
            Connected?.Invoke(this);
            return Task.FromResult(Log(LogErrorCodes.SUCCESS, "Connected to " + DeviceType + " at " + Address + ":" + Port));
        }

        /// <summary>
        /// Closes the connection
        /// </summary>
        public Task DisconnectAsync()
        {
            Disconnect();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Closes the connection: stops any movement and the subscriptions. Does nothing when not connected.
        /// </summary>
        public void Disconnect()
        {
            if (!IsConnected) return;
            Halt();
            foreach (Timer SubscriptionTimer in SubscriptionTimers) SubscriptionTimer.Dispose();
            SubscriptionTimers.Clear();
            SetComStatus(ComStatus.DISCONNECTED);
            Disconnected?.Invoke(this);
            Log(LogErrorCodes.SUCCESS, "Disconnected");
        }

        /// <summary>
        /// Subscribes registers: while connected, each is sent through RegisterChanged at its interval
        /// </summary>
        /// <param name="Requests">The registers and their intervals</param>
        public void Subscribe(List<SubscriptionRequest> Requests)
        {
            Subscriptions.AddRange(Requests);
            if (IsConnected) Requests.ForEach(StartSubscription);
        }

        #endregion

        #region Registers and positioning memories

        /// <summary>
        /// Reads a register of the drive
        /// </summary>
        /// <param name="ComObject">The register</param>
        /// <returns>Its value converted to T; default(T) when not connected</returns>
        public Task<T> GetComObjectValueAsync<T>(ComObjectType ComObject)
        {
            if (!IsConnected)
            {
                NotConnected();
                return Task.FromResult(default(T));
            }
            return Task.FromResult(Read<T>(ComObject, ReadRegister(ComObject)));
        }

        /// <summary>
        /// Reads a field of a positioning memory
        /// </summary>
        /// <param name="ComObject">The field (StartPosControlword2: the memory's Controlword2)</param>
        /// <param name="Index">Number of the memory</param>
        /// <param name="Selector">PositionMemorySelector</param>
        /// <returns>The field converted to T; default(T) when it can not be read</returns>
        public Task<T> GetComObjectValueAsync<T>(ComObjectType ComObject, int Index, ComObjectType Selector)
        {
            if (!IsConnected)
            {
                NotConnected();
                return Task.FromResult(default(T));
            }
            if (ComObject != ComObjectType.StartPosControlword2 || Selector != ComObjectType.PositionMemorySelector || Index < 0 || Index >= MemoryCount)
            {
                Refuse(LogErrorCodes.INVALID_PARAMETER, ComObject + " of " + Selector + " " + Index + " can not be read");
                return Task.FromResult(default(T));
            }
            PositionControlword2 Controlword2;
            lock (Registers) Controlword2 = Memories[Index].Controlword2;
            return Task.FromResult(Read<T>(ComObject, (int)Controlword2));
        }

        /// <summary>
        /// Stores a copy of the data in a positioning memory
        /// </summary>
        /// <param name="Memory">Number of the memory</param>
        /// <param name="Info">The data</param>
        public Task<LogErrorCodes> WritePositionDataAsync(int Memory, PositionInfo Info)
        {
            if (!IsConnected) return Task.FromResult(NotConnected());
            if (Memory < 0 || Memory >= MemoryCount) return Task.FromResult(Refuse(LogErrorCodes.INVALID_PARAMETER, "There is no positioning memory " + Memory));
            lock (Registers) Memories[Memory] = Info;
            return Task.FromResult(Log(LogErrorCodes.SUCCESS, "Positioning memory " + Memory + " written"));
        }

        #endregion

        #region Device commands

        /// <summary>
        /// Empties the drive's error list
        /// </summary>
        public Task<LogErrorCodes> ClearWarningsAndErrorsAsync()
        {
            if (!IsConnected) return Task.FromResult(NotConnected());
            lock (Registers) Errors.Clear();
            ErrorsReported?.Invoke(this, new List<string>());
            return Task.FromResult(Log(LogErrorCodes.SUCCESS, "Warnings and errors cleared"));
        }

        /// <summary>
        /// Sets the digital inputs that ENABLE needs
        /// </summary>
        /// <param name="Selector">The inputs</param>
        public Task<LogErrorCodes> SetClearanceSelectorAsync(ReglerFreigabeSelector Selector)
        {
            if (!IsConnected) return Task.FromResult(NotConnected());
            Clearance = Selector;
            return Task.FromResult(Log(LogErrorCodes.SUCCESS, "Clearance selector set to " + Selector));
        }

        /// <summary>
        /// Enables the drive when its clearance inputs are high, or stops and disables it
        /// </summary>
        /// <param name="Command">ENABLE or DISABLE</param>
        public Task<LogErrorCodes> SendDeviceCommandToControllerAsync(IlmuCmd Command)
        {
            if (!IsConnected) return Task.FromResult(NotConnected());
            if (Command == IlmuCmd.DISABLE)
            {
                Halt();
                Enabled = false;
                return Task.FromResult(Log(LogErrorCodes.SUCCESS, "Drive disabled"));
            }
            int Needed = (int)Clearance;
            if (((int)ReadRegister(ComObjectType.SendDigitalInputs) & Needed) != Needed)
            {
                return Task.FromResult(Refuse(LogErrorCodes.FAIL_ENABEL_TRANSIT_READY_OP_ENABLE, "Drive can not be enabled: an input of " + Clearance + " is low"));
            }
            Enabled = true;
            return Task.FromResult(Log(LogErrorCodes.SUCCESS, "Drive enabled"));
        }

        #endregion

        #region Movements

        /// <summary>
        /// Starts a movement of the enabled drive
        /// </summary>
        /// <param name="Mode">ABSOLUTE_MODE: move to Position; POSITIONING_MODE: run the positioning memory Position</param>
        /// <param name="Position">Target in [deg], or the number of the memory</param>
        /// <param name="Speed">Speed in [min-1] (ABSOLUTE_MODE only)</param>
        /// <param name="Acceleration">Acceleration in [min-1/s] (ABSOLUTE_MODE only)</param>
        /// <param name="Positioning">How the command is carried out</param>
        /// <param name="WaitForEnd">Whether the returned task waits until the movement has ended</param>
        public async Task<LogErrorCodes> SendMovementCommandToControllerAsync(MovementMode Mode, double Position, double Speed, double Acceleration, PositioningMode Positioning, bool WaitForEnd)
        {
            if (!IsConnected) return NotConnected();
            if (!Enabled) return Refuse(LogErrorCodes.NOT_ENABLED, "Drive is not enabled");
            double Start = ReadRegister(ComObjectType.SendPosition);
            double Target = Position;
            bool CheckEndswitches = true;
            if (Mode == MovementMode.POSITIONING_MODE)
            {
                int Memory = (int)Position;
                if (Memory < 0 || Memory >= MemoryCount) return Refuse(LogErrorCodes.INVALID_PARAMETER, "There is no positioning memory " + Memory);
                PositionInfo Info;
                lock (Registers) Info = Memories[Memory];
                Target = Info.Controlword.HasFlag(PositionControlword.MOVE_ABSOLUTE) ? Info.Endpos : Start + Info.Endpos;
                Speed = Info.Speed;
                Acceleration = Info.Accel;
                CheckEndswitches = !Info.Controlword2.HasFlag(PositionControlword2.BIT8);
                if (!Info.Controlword.HasFlag(Target > Start ? PositionControlword.POSITIVE : PositionControlword.NEGATIVE))
                {
                    return Refuse(LogErrorCodes.DIRECTION_NOT_ALLOWED, "Positioning memory " + Memory + " does not allow this direction");
                }
            }
            else if (Mode != MovementMode.ABSOLUTE_MODE) return Refuse(LogErrorCodes.INVALID_PARAMETER, Mode + " is not a movement command");
            if (Speed <= 0) return Refuse(LogErrorCodes.INVALID_PARAMETER, "Speed must be above zero");
            if (CheckEndswitches && (Target < ReadRegister(ComObjectType.MinimumEndswitch) || Target > ReadRegister(ComObjectType.MaximumEndswitch)))
            {
                return Refuse(LogErrorCodes.TARGET_OUTSIDE_ENDSWITCH, "Target " + Target + " is outside the software end switches");
            }

            Task<LogErrorCodes> Movement = StartMovement(Mode, Target, Speed, Acceleration);
            return WaitForEnd ? await Movement : Log(LogErrorCodes.SUCCESS, "Movement to " + Target + " started");
        }

        /// <summary>
        /// References the enabled drive. The simulated drive has no reference switch: it takes the
        /// current position as zero at once, so neither argument changes anything.
        /// </summary>
        /// <param name="Direction">Direction in which referencing starts</param>
        /// <param name="WaitForEnd">Whether the returned task waits until referencing has ended</param>
        public Task<LogErrorCodes> StartReferencingAsync(ReferenceDirection Direction, bool WaitForEnd)
        {
            if (!IsConnected) return Task.FromResult(NotConnected());
            if (!Enabled) return Task.FromResult(Refuse(LogErrorCodes.NOT_ENABLED, "Drive is not enabled"));
            Halt();
            SetMovement(MovementMode.REFERENCING_MODE, MovementStatus.MOVING);
            lock (Registers)
            {
                Registers[ComObjectType.SendPosition] = 0;
                Referenced = true;
            }
            SetMovement(MovementMode.REFERENCING_MODE, MovementStatus.IN_POSITION);
            return Task.FromResult(Log(LogErrorCodes.SUCCESS, "Drive referenced at its current position"));
        }

        /// <summary>
        /// Stops any movement where it is
        /// </summary>
        public Task<LogErrorCodes> SendMovementStopToControllerAsync()
        {
            if (!IsConnected) return Task.FromResult(NotConnected());
            Halt();
            return Task.FromResult(Log(LogErrorCodes.SUCCESS, "Movement stopped"));
        }

        #endregion

        #region Simulated drive

        /// <summary>
        /// Returns a register; the status word and the info word are built from the drive's state
        /// </summary>
        private double ReadRegister(ComObjectType ComObject)
        {
            lock (Registers)
            {
                switch (ComObject)
                {
                    // Bit 0: enabled, bit 1: an error is held
                    case ComObjectType.SendStatusWord:
                        return (Enabled ? 1 : 0) | (Errors.Count > 0 ? 2 : 0);
                    // Bit 0: moving, bit 1: in position, bit 2: referenced
                    case ComObjectType.SendInfoWord:
                        return (Motion != null ? 1 : 0) | (MovementStatus == MovementStatus.IN_POSITION ? 2 : 0) | (Referenced ? 4 : 0);
                    default:
                        return Registers[ComObject];
                }
            }
        }

        /// <summary>
        /// Starts a movement in the background; a running movement is stopped first
        /// </summary>
        /// <returns>The movement, ending when the target is reached or the movement is stopped</returns>
        private Task<LogErrorCodes> StartMovement(MovementMode Mode, double Target, double Speed, double Acceleration)
        {
            Halt();
            CancellationTokenSource Movement = new CancellationTokenSource();
            lock (Registers)
            {
                Motion = Movement;
                SetMotionRegisters(Speed, Acceleration);
            }
            SetMovement(Mode, MovementStatus.MOVING);
            return Task.Run(() => RunMovementAsync(Mode, Target, Speed, Movement.Token));
        }

        /// <summary>
        /// Moves the position towards the target in steps of StepInMS at the given speed
        /// </summary>
        private async Task<LogErrorCodes> RunMovementAsync(MovementMode Mode, double Target, double Speed, CancellationToken Token)
        {
            double StepInDegrees = Speed * DegreesPerSecondPerRpm * StepInMS / 1000;
            while (true)
            {
                await Task.Delay(StepInMS);
                lock (Registers)
                {
                    if (Token.IsCancellationRequested) break;
                    double Position = Registers[ComObjectType.SendPosition];
                    Registers[ComObjectType.SendPosition] = Math.Abs(Target - Position) <= StepInDegrees ? Target : Position + Math.Sign(Target - Position) * StepInDegrees;
                    if (Registers[ComObjectType.SendPosition] != Target) continue;
                    Motion = null;
                    SetMotionRegisters(0, 0);
                }
                SetMovement(Mode, MovementStatus.IN_POSITION);
                return Log(LogErrorCodes.SUCCESS, "Target " + Target + " reached");
            }
            return Log(LogErrorCodes.MOVEMENT_STOPPED, "Movement stopped before the target " + Target);
        }

        /// <summary>
        /// Stops the running movement, if there is one
        /// </summary>
        private void Halt()
        {
            lock (Registers)
            {
                if (Motion == null) return;
                Motion.Cancel();
                Motion = null;
                SetMotionRegisters(0, 0);
            }
            SetMovement(MovementMode, MovementStatus.STOPPED);
        }

        /// <summary>
        /// Sets the speed and acceleration registers; the caller holds the lock
        /// </summary>
        private void SetMotionRegisters(double Speed, double Acceleration)
        {
            Registers[ComObjectType.SendActualSpeed] = Speed;
            Registers[ComObjectType.OutputVelocitySmooth] = Speed;
            Registers[ComObjectType.OutputAccelerationSmooth] = Acceleration;
        }

        /// <summary>
        /// Sends a subscribed register through RegisterChanged at its interval
        /// </summary>
        private void StartSubscription(SubscriptionRequest Request)
        {
            SubscriptionTimers.Add(new Timer(_ => RegisterChanged?.Invoke(this, new ComObjectValue(Request.ComObject, ReadRegister(Request.ComObject))),
                null, Request.IntervalInMS, Request.IntervalInMS));
        }

        #endregion

        #region Status and log helpers

        private void SetComStatus(ComStatus Status)
        {
            ComStatus = Status;
            ConnectStatusChanged?.Invoke(this);
        }

        private void SetMovement(MovementMode Mode, MovementStatus Status)
        {
            MovementMode = Mode;
            MovementStatus = Status;
            MovementStatusChanged?.Invoke(this);
        }

        /// <summary>
        /// Converts a value that was read to T and logs it
        /// </summary>
        private T Read<T>(ComObjectType ComObject, double Value)
        {
            Log(LogErrorCodes.SUCCESS, ComObject + " read: " + Value);
            return new ComObjectValue(ComObject, Value).GetValue<T>();
        }

        /// <summary>
        /// Reports a command's end through LogMessage
        /// </summary>
        /// <returns>The code</returns>
        private LogErrorCodes Log(LogErrorCodes Code, string Message)
        {
            LogMessage?.Invoke(this, new LogMessageEventArgs(Message, (int)Code));
            return Code;
        }

        /// <summary>
        /// Reports a command the drive refuses: adds its text to the error list and raises ErrorsReported
        /// </summary>
        /// <returns>The code</returns>
        private LogErrorCodes Refuse(LogErrorCodes Code, string Message)
        {
            List<string> Reported;
            lock (Registers)
            {
                Errors.Add(Message);
                Reported = new List<string>(Errors);
            }
            ErrorsReported?.Invoke(this, Reported);
            return Log(Code, Message);
        }

        /// <summary>
        /// Reports a command that was called while no drive is connected
        /// </summary>
        /// <returns>NOT_CONNECTED</returns>
        private LogErrorCodes NotConnected([CallerMemberName] string Command = "")
        {
            return Log(LogErrorCodes.NOT_CONNECTED, Command + ": not connected to a drive");
        }

        #endregion
    }
}
