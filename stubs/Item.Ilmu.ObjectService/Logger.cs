// Stand-in for the drive maker's library Item.Ilmu.ObjectService and its drive: the logging types.
using System;

namespace Item.Ilmu.ObjectService.Logger
{
    #region Enumerations

    /// <summary>
    /// Which messages the service reports through its LogMessage event
    /// </summary>
    public enum LoggingMode
    {
        /// <summary>Every command is reported with the code it ended with</summary>
        All
    }

    /// <summary>
    /// The codes a command ends with
    /// </summary>
    public enum LogErrorCodes
    {
        SUCCESS,
        NOT_CONNECTED,
        NOT_ENABLED,
        INVALID_PARAMETER,
        TARGET_OUTSIDE_ENDSWITCH,
        DIRECTION_NOT_ALLOWED,
        MOVEMENT_STOPPED,
        FAIL_ENABEL_TRANSIT_READY_OP_ENABLE
    }

    #endregion

    #region Event arguments

    /// <summary>
    /// A log message of the service
    /// </summary>
    public class LogMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor of the log message
        /// </summary>
        /// <param name="Message">Text of the message</param>
        /// <param name="ErrorCode">The LogErrorCodes value the command ended with</param>
        public LogMessageEventArgs(string Message, int ErrorCode)
        {
            this.Message = Message;
            this.ErrorCode = ErrorCode;
        }

        /// <summary>Text of the message</summary>
        public string Message { get; }

        /// <summary>The LogErrorCodes value the command ended with</summary>
        public int ErrorCode { get; }
    }

    #endregion
}
