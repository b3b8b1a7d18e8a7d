using Item.Ilmu.ObjectService;
using Item.Ilmu.ObjectService.Logger;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Globalization;

namespace CSharp_MoveSample
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Member variables

        private ObjectService Controller;

        /// <summary>
        /// Holds the raw SendInfoWord value from the most recent update. It is written from the
        /// register callback.
        /// </summary>
        private uint LastInfoWord = 0;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor of the MainWindow
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // UDP mode with all logging enabled and the scanner turned off. The connection is
            // opened only later, by the Connect button.
            Controller = new ObjectService(ObjectServiceMode.UDP, LoggingMode.All, enableScanner: false);
            
            // Register some neccessary callback functions:
                // (1) A connect happend 
            Controller.Connected += this.Controller_Connected;
                // (2) A disconnect happend
            Controller.Disconnected += this.Controller_Disconnected;
                // (3) Connect Status changed
            Controller.ConnectStatusChanged += this.Controller_ConnectStatusChanged;
                // (4) A log message was issued 
            Controller.LogMessage += this.Controller_LogMessage;
                // (5) The movement Status or Movement Mode has changed
            Controller.MovementStatusChanged += this.Controller_MovementStatusChanged;
                // (6) one of the subscribed registers has a new value
            Controller.RegisterChanged += this.Controller_RegisterChanged;
                // (7) one or more errors are shown in the error bits
            Controller.ErrorsReported += this.Controller_ErrorsReported;
            
            // Subscribe SendPosition and other neccessary data to get a status about the communication
            Controller.Subscribe(new List<SubscriptionRequest>() {
                new SubscriptionRequest() { ComObject = ComObjectType.SendPosition, IntervalInMS = 250, SendHistory = false },
                new SubscriptionRequest() { ComObject = ComObjectType.SendStatusWord, IntervalInMS = 250, SendHistory = false },
                new SubscriptionRequest() { ComObject = ComObjectType.SendActualSpeed, IntervalInMS = 250, SendHistory = false },
                new SubscriptionRequest() { ComObject = ComObjectType.OutputVelocitySmooth, IntervalInMS = 250, SendHistory = false },
                new SubscriptionRequest() { ComObject = ComObjectType.SendInfoWord, IntervalInMS = 250, SendHistory = false },
                new SubscriptionRequest() { ComObject = ComObjectType.OutputAccelerationSmooth, IntervalInMS = 250, SendHistory = false },
                new SubscriptionRequest() { ComObject = ComObjectType.SendDigitalInputs, IntervalInMS = 250, SendHistory = false },
                new SubscriptionRequest() { ComObject = ComObjectType.SendActualCurrentAbsolute, IntervalInMS = 250, SendHistory = false },
                new SubscriptionRequest() { ComObject = ComObjectType.SendMotorTemperature, IntervalInMS = 250, SendHistory = false },  
                new SubscriptionRequest() { ComObject = ComObjectType.SendPositionError, IntervalInMS = 250, SendHistory = false }
            });
        }

        #endregion

        #region WPF window callback-functions

        /// <summary>
        /// This function is called automatically when the user closes the window
        /// </summary>
        /// <param name="sender">Object that has called the function</param>
        /// <param name="e">Launch arguments</param>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Make sure to disconnect from the controller
            Controller.Disconnect();
        }

        #endregion

        #region Callback functions for data sent by the ILMU service unit

        /// <summary>
        /// Callback function - called by the on the arrival of an errors
        /// </summary>
        /// <param name="sender">Object that has called the function</param>
        /// <param name="e">Information package with all new information</param>
        private void Controller_ErrorsReported(ObjectService sender, List<string> e)
        {
            // The error list is joined into a single line of text. An empty list prints just
            // "Errors: ".
            Debug.WriteLine("Errors: " + string.Join(", ", e));
        }
        /// <summary>
        /// Callback function - called by the on the arrival of an updated value
        /// </summary>
        /// <param name="sender">Object that has called the function</param>
        /// <param name="register">Information package with all new information</param>
        private void Controller_RegisterChanged(ObjectService sender, ComObjectValue register)
        { 
            // Every other subscribed register arrives here too and is ignored.
            switch ((ComObjectType)register.ID)
            {
                // This update contains information about the positioning state:
                case ComObjectType.SendInfoWord:
                    LastInfoWord = register.GetValue<uint>();

                    break;
            }
        }

        /// <summary>
        /// Callback function - called by the on the arrival of an updated value
        /// </summary>
        /// <param name="sender">Object that has called the function</param>
        private void Controller_MovementStatusChanged(ObjectService sender)
        {
            // These library callbacks may arrive off the UI thread. Only Debug output is done
            // here, so no dispatching is needed.
            Debug.WriteLine("MoveStatus: " + sender.MovementStatus.ToString() + " | MoveMode: " + sender.MovementMode.ToString());
        }

        /// <summary>
        /// Callback function - called by the on the arrival of a log message
        /// </summary>
        /// <param name="sender">Object that has called the function</param>
        /// <param name="e">Information package with all new information</param>
        private void Controller_LogMessage(ObjectService sender, LogMessageEventArgs e)
        {
            Debug.WriteLine(e.Message + " [" + ((LogErrorCodes)e.ErrorCode).ToString() + "]");
        }

        /// <summary>
        /// This method is called whenever the ObjectService changes its connection status.
        /// </summary>
        /// <param name="sender">Object that has called the function</param>
        private void Controller_ConnectStatusChanged(ObjectService sender)
        {
            Debug.WriteLine("Connect Status: " + sender.ComStatus.ToString());

            // Painting the button goes through UpdateConnectionStatus, which moves the work onto
            // the UI thread itself.
            UpdateConnectionStatus();
        }

        /// <summary>
        /// This method is called whenever a disconnect happens.
        /// </summary>
        /// <param name="sender">Object that has called the function</param>
        private void Controller_Disconnected(ObjectService sender)
        {
            Debug.WriteLine("ILMU Disconnected");

            UpdateConnectionStatus();
        }

        /// <summary>
        /// This method is called whenever a new connect is established.
        /// </summary>
        /// <param name="sender">Object that has called the function</param>
        private void Controller_Connected(ObjectService sender)
        {
            Debug.WriteLine("ILMU Connected");

            UpdateConnectionStatus();
        }
        #endregion
        #region Callbacks for Button Clicks

        /// <summary>
        /// Opens the connection to the controller
        /// </summary>
        /// <param name="sender">Object that has called the function</param>
        /// <param name="e">Launch arguments</param>
        private async void ButtonConnect_Click(object sender, RoutedEventArgs e)
        {
            // The device type, address, port and the "AUTO" argument are fixed. Every click starts
            // a new connect attempt.
            await Controller.ConnectAsync(ComDeviceType.ILM1D050I, "192.168.0.82", 8802, "AUTO");
        }


        /// <summary>
        /// Closes the connection to the controller
        /// </summary>
        /// <param name="sender">Object that has called the function</param>
        /// <param name="e">Launch arguments</param>
        private async void ButtonDisconnect_Click(object sender, RoutedEventArgs e)
        {
            await Controller.DisconnectAsync();
        }

        /// <summary>
        /// Performs an absolute movement to the position given in the textbox
        /// </summary>
        /// <param name="sender">Object that has called the function</param>
        /// <param name="e">Launch arguments</param>
        private async void ButtonMove_Click(object sender, RoutedEventArgs e)
        {
            double Position = 0;
            double Speed = 50;
            double Acceleration = 3000;
            double TorqueLimit = 0.8;
            // IsChecked is a nullable bool, so an indeterminate checkbox counts as unchecked.
            bool HasTorqueLimit = this.CheckboxTorqueLimited.IsChecked == true;

            // If the text does not parse, the exception is swallowed and the default set above is
            // kept (0, 50, 3000, 0.8). Commas are turned into dots so that "0,8" and "0.8" both
            // parse under the invariant culture.
            try { Position = double.Parse(this.TextboxPosition.Text.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { }
            try { Speed = double.Parse(this.TextboxSpeed.Text.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { }
            try { Acceleration = double.Parse(this.TextboxAcceleration.Text.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { }
            try { TorqueLimit = double.Parse(this.TextboxLimit.Text.Replace(',', '.'), CultureInfo.InvariantCulture); } catch (Exception) { }

            // The end switches are read from the drive on every move, so the clamp below always
            // uses the drive's current limits. This must finish before the clamp.
            double SoftwareEndswitchMaximum = await Controller.GetComObjectValueAsync<double>(ComObjectType.MaximumEndswitch);
            double SoftwareEndswitchMinimum = await Controller.GetComObjectValueAsync<double>(ComObjectType.MinimumEndswitch);

            // Clamps the target to half a unit inside each software end switch. Example: with end
            // switches at -180 and 180, a typed 200 becomes 179.5 and a typed -200 becomes -179.5.
            // If the minimum plus 0.5 is above the maximum minus 0.5, Math.Min wins and the target
            // becomes maximum minus 0.5.
            Position = Math.Min(SoftwareEndswitchMaximum - 0.5, Math.Max(SoftwareEndswitchMinimum + 0.5, Position));

            // The following contains two methods to trigger a movement command. Method 1 is manual - with method 2 the ILMU system will
            // do the heavy lifting for you.

            LogErrorCodes MovementResult;

            if (HasTorqueLimit)
            {
                // The torque-limited path sends the move through positioning memories. The plain
                // path lets the service handle the absolute move directly.
                MovementResult = await MovementMethod1_ManualWithTorqueLimit(Position, Speed, Acceleration, TorqueLimit);
            } else
            {
                MovementResult = await MovementMethod2_AutomaticPositioning(Position, Speed, Acceleration);
            }
                      
            Debug.WriteLine("Movement Result: " + MovementResult .ToString());
        }

        /// <summary>
        /// This is the manual movement - it uses one positioning memory and performs a torque constrained movement towards the endswitch
        /// </summary>
        /// <param name="Position">Target position in [deg]</param>
        /// <param name="Speed">Movement speed in [min-1]</param>
        /// <param name="Acceleration">Movement acceleration in [min-1/s]</param>
        /// <param name="TorqueLimit">Torque limit in [Nm]</param>
        /// <returns></returns>
        private async Task<LogErrorCodes> MovementMethod1_ManualWithTorqueLimit(double Position, double Speed, double Acceleration, double TorqueLimit)
        {
            // Disable the software endswitche;
            PositionControlword2 ControlWord2 = (PositionControlword2)(int)await Controller.GetComObjectValueAsync<double>(ComObjectType.StartPosControlword2, 0, ComObjectType.PositionMemorySelector);

            // BIT8 is set before BIT9 and BIT10 are cleared. These two steps work on separate
            // bits, so they can be done in either order, but both must be done before the word is
            // written to memory 0 and memory 1.
            ControlWord2 = ControlWord2 | PositionControlword2.BIT8;
            // Clears BIT9 and BIT10 by ANDing with a mask that has every other bit set. Example:
            // the mask is 0xFFFFFFFF minus both bit values, so those two bits are 0 and all others
            // are 1. The unchecked cast keeps the value as the same 32-bit pattern when it is put
            // back into the enum.
            ControlWord2 = ControlWord2 & unchecked((PositionControlword2)(0xFFFFFFFF - (uint)PositionControlword2.BIT9 - (uint)PositionControlword2.BIT10));

            PositionControlword ControlWord = PositionControlword.POSITIVE | PositionControlword.NEGATIVE | PositionControlword.MOVE_ABSOLUTE; // Absolute Movement, Directions

            // Memory 0 (lowest positioning memory - only this one is used in this example!)

            await Controller.WritePositionDataAsync(0, new PositionInfo()
            {
                Endpos = Position,
                Accel = Acceleration,
                Decel = Acceleration,
                Speed = Speed,
                Controlword2 = ControlWord2,
                TorqueThreshold = TorqueLimit,
                Successor = 1,
                Controlword = ControlWord
            });

            // Memory 1 is named as the successor of memory 0. It has a zero target, twice the
            // speed and an empty control word, and its own successor points back to memory 0.
            await Controller.WritePositionDataAsync(1, new PositionInfo()
            {
                Endpos = 0,
                Accel = Acceleration,
                Decel = Acceleration,
                Speed = Speed * 2,
                Controlword2 = ControlWord2,
                TorqueThreshold = TorqueLimit,
                Successor = 0,
                Controlword = 0
            });


            // Only memory 0 is started. Memory 1 runs only through the successor link set in
            // memory 0.
            return await Controller.SendMovementCommandToControllerAsync(MovementMode.POSITIONING_MODE, 0, 0, 0, PositioningMode.POSORDER_WITH_POSITIONING, true);
        }

        /// <summary>
        /// Automatic movement using the movement mode "Absolute" - this leaves the heavy lifting to the software
        /// </summary>
        /// <param name="Position">Target position in [deg]</param>
        /// <param name="Speed">Movement speed in [min-1]</param>
        /// <param name="Acceleration">Movement acceleration in [min-1/s]</param>
        /// <returns></returns>
        private async Task<LogErrorCodes> MovementMethod2_AutomaticPositioning(double Position, double Speed, double Acceleration)
        {
            // Position, speed and acceleration are passed straight to the controller. Apart from
            // the end-switch clamp done by the caller, no range is enforced here.
            return await Controller.SendMovementCommandToControllerAsync(MovementMode.ABSOLUTE_MODE, Position, Speed, Acceleration, PositioningMode.POSORDER_WITH_POSITIONING, true);
        }


        /// <summary>
        /// Enables the controller
        /// </summary>
        /// <param name="sender">Object that has called the function</param>
        /// <param name="e">Launch arguments</param>
        private async void ButtonEnable_Click(object sender, RoutedEventArgs e)
        {
            // To Enable the Controller, make sure to keep the FUSA Strang closed. 
            await Controller.ClearWarningsAndErrorsAsync();
            // The clearance selector is set after errors are cleared and before ENABLE. The enable
            // request depends on digital inputs DIN4 and DIN5.
            await Controller.SetClearanceSelectorAsync(ReglerFreigabeSelector.REGLERFREIGABE_DIN4_DIN5); 
            LogErrorCodes Error = await Controller.SendDeviceCommandToControllerAsync(IlmuCmd.ENABLE);
            // This code is the only failure that gets a dedicated message. Any other result of
            // ENABLE is ignored.
            if (Error == LogErrorCodes.FAIL_ENABEL_TRANSIT_READY_OP_ENABLE)
            {
                Debug.WriteLine("Controller can not be enabled. Check if Din4 + Din5 are set up properly.");
            }
        }

        /// <summary>
        /// Disables the controller
        /// </summary>
        /// <param name="sender">Object that has called the function</param>
        /// <param name="e">Launch arguments</param>
        private async void ButtonDisable_Click(object sender, RoutedEventArgs e)
        {
            await Controller.SendDeviceCommandToControllerAsync(IlmuCmd.DISABLE);
        }

        /// <summary>
        /// Starts the referencing of the controller
        /// </summary>
        /// <param name="sender">Object that has called the function</param>
        /// <param name="e">Launch arguments</param>
        private async void ButtonReference_Click(object sender, RoutedEventArgs e)
        {
          // Referencing always starts in the RIGHT direction.
          await Controller.StartReferencingAsync(ReferenceDirection.RIGHT, true);
        }

        /// <summary>
        /// Stops all ongoing movements
        /// </summary>
        /// <param name="sender">Object that has called the function</param>
        /// <param name="e">Launch arguments</param>
        private async void ButtonStop_Click(object sender, RoutedEventArgs e)
        {
            await Controller.SendMovementStopToControllerAsync();
        }

        #endregion

        #region helper functions

        /// <summary>
        /// Updates the connection status in the color of the connect button.
        /// </summary>
        private void UpdateConnectionStatus()
        {
            // This function maybe called from an other thread. 
            // => Make sure we are on the UI thread
            if (!Dispatcher.CheckAccess())
            {
                // Invoke is synchronous, so the calling thread blocks until the button has been
                // repainted on the UI thread. The return stops this call from running the painting
                // code off the UI thread.
                Dispatcher.Invoke(() => UpdateConnectionStatus());
                return;
            }

            // Paint the button
            if (Controller != null && Controller.IsConnected) ButtonConnect.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 255, 0));
            else ButtonConnect.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 0, 0));
        }
        #endregion
    }
}
