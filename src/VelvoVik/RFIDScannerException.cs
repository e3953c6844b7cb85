namespace GARSAVIA.ZENLETOR.handy
{
    using System;

    /// <summary>
    /// error has occurred while operate TSL-1128 Scanner.
    /// </summary>
    public class RFIDScannerException : Exception
    {
        /// <summary>
        /// Creates an exception with an error code and a message.
        /// </summary>
        public RFIDScannerException(ErrorCode code, string message) : base(message)
        {
            Code = code;
        }

        /// <summary>
        /// Error details to notify to the user.
        /// </summary>
        public ErrorCode Code { get; }

        /// <summary>
        /// Creates an exception with an error code, a message and the causing exception.
        /// </summary>
        public RFIDScannerException(ErrorCode code, string message, Exception innerException)
            : base(message, innerException)
        {
            Code = code;
        }

        /// <summary>
        /// Errorcode enumeration class.
        /// </summary>
        public enum ErrorCode : int
        {
            /// <summary>Scanner has been closed.</summary>
            Closed,
            /// <summary>Already a timeout in the response to the scanner.</summary>
            Timeout,
            /// <summary>An error has occurred in the transmit command.</summary>
            IllegalArgument,
            /// <summary>Do not respond to the command sent from the application.</summary>
            InvalidOperation,
            /// <summary>A race condition has occurred.(Cancel transfer,etc.)</summary>
            Unexpected,
        }

    }
}
