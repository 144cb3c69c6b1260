using System;
using System.IO;
using System.Net.Sockets;
using Newtonsoft.Json;
using POSServer;
using POSServer.Interface;
using Serilog;

namespace CommonClasses
{
    /// <summary>
    /// Maps exceptions and terminal statuses to codes and texts in the current language.
    /// </summary>
    public static class ExceptionExtension
    {
        //Must be changed global language setting on change UI language
        public static string LanguageCode { get; set; } = "ua";

        /// <summary>
        /// Case order matters: derived exception types come before their bases.
        /// </summary>
        public static TerminalStatuses GetExceptionStatus(this Exception ex)
        {
            switch (ex)
            {
                case ArgumentNullException _:
                case ArgumentOutOfRangeException _:
                case ArgumentException _:
                    return TerminalStatuses.ArgumentError;
                case IOException ioex:
                    return ioex.InnerException is SocketException innerEx ? innerEx.GetExceptionStatus() : TerminalStatuses.IOException;
                case JsonException _:
                    return TerminalStatuses.JsonFormatError;
                case NotSupportedException _:
                    return TerminalStatuses.MethodIsNotSupported;
                case ObjectDisposedException _:
                    return TerminalStatuses.Exception;
                case InvalidOperationException _:
                    return TerminalStatuses.CommandExecutionError;
                case SocketException sex:
                    switch (sex.SocketErrorCode)
                    {
                        case SocketError.ConnectionRefused: return TerminalStatuses.ConnectionRefused;
                        case SocketError.HostNotFound: return TerminalStatuses.HostNotFound;
                        case SocketError.HostUnreachable: return TerminalStatuses.HostUnreachable;
                        case SocketError.NetworkUnreachable: return TerminalStatuses.NetworkUnreachable;
                        case SocketError.TimedOut: return TerminalStatuses.TimedOut;
                        default: return TerminalStatuses.Exception;
                    }
                case TimeoutException _:
                    return TerminalStatuses.TimedOut;
                case UnauthorizedAccessException _:
                    return TerminalStatuses.UnauthorizedAccess;
                default:
                    Log.Fatal($"Unsupport exception status for type: '{ex.GetType()}' > {ex.StackTrace}");
                    return TerminalStatuses.Exception;
            }
        }

        /// <summary>
        /// A ServiceCommandsExceptions passes its own data through; any other exception is mapped
        /// to a status first.
        /// </summary>
        public static ExceptionAdditionalData AdditionalData(this Exception ex)
        {
            if (ex is ServiceCommandsExceptions srvEx)
            {
                return new ExceptionAdditionalData
                {
                    ErrorCode = srvEx.ErrorCode,
                    ErrorMessage = srvEx.ErrorMessage,
                    ErrorDescription = srvEx.ErrorDescription
                };
            }
            return ex.GetExceptionStatus().AdditionalData(ex.Message);
        }

        /// <summary>
        /// Example: description "Timed out" with error "port 6" gives "Timed out : port 6".
        /// </summary>
        public static ExceptionAdditionalData AdditionalData(this TerminalStatuses status, string error = null)
        {
            var descErr = status.Description(LanguageCode);
            return new ExceptionAdditionalData
            {
                ErrorCode = status.Code(),
                ErrorMessage = descErr + (string.IsNullOrWhiteSpace(error) ? "" : " : " + error),
                ErrorDescription = status.DescriptionAdditional(LanguageCode)
            };
        }

        public static ServiceCommandsExceptions GetServiceCommandException(this TerminalStatuses status, string error = null)
        {
            var data = status.AdditionalData(error);
            return new ServiceCommandsExceptions(data.ErrorCode, data.ErrorMessage, data.ErrorDescription);
        }

        /// <summary>
        /// The status's error with the exception's message added.
        /// </summary>
        public static ServiceCommandsExceptions GetServiceCommandException(this Exception ex, TerminalStatuses status, string error = null)
        {
            return status.GetServiceCommandException($"{error} ({ex.Message})");
        }
    }

    public class ExceptionAdditionalData
    {
        /// <summary>
        /// 9999 is the code used when none is set.
        /// </summary>
        public int ErrorCode { get; set; } = 9999;
        public string ErrorMessage { get; set; } = string.Empty;
        public string ErrorDescription { get; set; } = string.Empty;
    }

    /// <summary>
    /// Exception carrying a ready error code and texts.
    /// </summary>
    public class ServiceCommandsExceptions : Exception
    {
        public int ErrorCode { get; private set; } = 9999;
        public string ErrorMessage { get; private set; } = string.Empty;
        public string ErrorDescription { get; private set; } = string.Empty;

        public ServiceCommandsExceptions(int errorCode, string message, string description = null) : base(message)
        {
            Log.Fatal($"({errorCode}) {message}");
            ErrorCode = errorCode;
            ErrorMessage = message;
            ErrorDescription = description ?? string.Empty;
        }

        public ServiceCommandsExceptions(Exception ex) : base(ex.Message, ex)
        {
            var ad = ex.AdditionalData();
            ErrorCode = ad.ErrorCode;
            ErrorMessage = ad.ErrorMessage;
            ErrorDescription = ad.ErrorDescription;
            Log.Fatal($"Exception > ({ErrorCode}) {ErrorMessage}");
        }
    }
}
