/*
 * Maps exception categories onto terminal status codes and reads their code and localized texts
 * back through TerminalStatuses. Each ErrorType value equals a TerminalStatuses code, so a plain
 * cast between the two enums gives the status whose descriptions are used.
 */
using POSServer;
using POSServer.Interface;

namespace CommonClasses.SystemErrors
{
    /// <summary>
    /// Exception categories; each value is the code of the terminal status it reports as.
    /// </summary>
    public enum ErrorType
    {
        /// <summary>
        /// Several members share one value, such as the three argument exceptions or the two
        /// timeout entries. They are aliases, so ToString or a cast back from a code yields only
        /// one of the names.
        /// </summary>
        Unknown = (int)TerminalStatuses.Exception,
        ArgumentNullException = (int)TerminalStatuses.ArgumentError,
        ArgumentOutOfRangeException = (int)TerminalStatuses.ArgumentError,
        ArgumentException = (int)TerminalStatuses.ArgumentError,
        IOException = (int)TerminalStatuses.IOException,
        JsonReaderException = (int)TerminalStatuses.JsonFormatError,
        JsonException = (int)TerminalStatuses.JsonFormatError,
        NotSupportedException = (int)TerminalStatuses.MethodIsNotSupported,
        ObjectDisposedException = (int)TerminalStatuses.Error,
        InvalidOperationException = (int)TerminalStatuses.CommandExecutionError,
        SocketException_ConnectionRefused = (int)TerminalStatuses.ConnectionRefused,
        SocketException_HostNotFound = (int)TerminalStatuses.HostNotFound,
        SocketException_HostUnreachable = (int)TerminalStatuses.HostUnreachable,
        SocketException_NetworkUnreachable = (int)TerminalStatuses.NetworkUnreachable,
        SocketException_TimedOut = (int)TerminalStatuses.TimedOut,
        SocketException_Exception = (int)TerminalStatuses.InputOutputError,
        TimeoutException = (int)TerminalStatuses.TimedOut,
        UnauthorizedAccessException = (int)TerminalStatuses.UnauthorizedAccess,
        COMException = (int)TerminalStatuses.DriverNotRegistered,
        ExecutionError = (int)TerminalStatuses.CommandExecutionError,
    }

    public class ErrorData
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public string Description { get; set; }
    }

    public static class ErrorHelper
    {
        public static int Code(this ErrorType errorType) => (int)errorType;

        /// <summary>
        /// Example: ErrorType.TimeoutException casts to TerminalStatuses.TimedOut, so the message
        /// is that status's description in lang.
        /// </summary>
        public static string GetLocalizedMessage(ErrorType errorType, string lang) => ((TerminalStatuses)errorType).Description(lang);

        /// <summary>
        /// Uses the same cast as the message, but returns the status's DescriptionAdditional text.
        /// </summary>
        public static string GetLocalizedSolution(ErrorType errorType, string lang) => ((TerminalStatuses)errorType).DescriptionAdditional(lang);
    }
}
