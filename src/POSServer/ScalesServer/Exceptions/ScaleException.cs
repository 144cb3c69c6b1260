/*
 * Carries a numeric error code (9999 until set), a message and a description for scale errors. The
 * constructors that take arguments log at Fatal level and pass the message to the base Exception.
 * The parameterless one logs nothing.
 */
using Serilog;
using System;

namespace POSServer.ScalesServer.Exceptions
{
    internal class ScaleException : Exception
    {
        public int ErrorCode { get; set; } = 9999;

        public string ErrorMessage { get; set; } = string.Empty;

        public string ErrorDescription { get; set; } = string.Empty;

        public ScaleException(){}

        public ScaleException(int errorCode, string message) : base(message)
        {
            Log.Fatal($"({errorCode}) {message}");

            ErrorCode = errorCode;
            ErrorMessage = message;
        }

        public ScaleException(int errorCode, string message, string description) : this(errorCode, message)
        {
            Log.Fatal("Error description > " + description);

            ErrorDescription = description;
        }
    }
}
