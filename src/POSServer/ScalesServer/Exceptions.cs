/*
 * Turns exceptions and ScaleStatuses values into an error code, a message and an extra
 * description, carried in ExceptionAdditionalData or in a ServiceCommandsExceptions.
 * GetExceptionStatus picks a status from the exception's runtime type. AdditionalData either
 * copies the data a ServiceCommandsExceptions or ScaleException already holds, or builds it from
 * that status with Code, Description and DescriptionAdditional. Every translation reads the static
 * LanguageCode, so changing it affects all later messages. ServiceCommandsExceptions constructors
 * write Fatal log entries as soon as the object is built, whether or not it is thrown.
 */
using Serilog;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Collections.Generic;


namespace POSServer.ScalesServer
{
    /// <summary>
    /// Holds the extra description strings passed to its constructor; allowed once per field and
    /// not inherited.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    internal sealed class DescriptionAdditionalAttribute : Attribute
    {
        public string[] DescriptionsError { get; }

        public DescriptionAdditionalAttribute(params string[] descriptionsError)
        {
            DescriptionsError = descriptionsError;
        }
    }

    static class ExceptionExtension
    {
        //Must be changed global language setting on change UI language
        public static string LanguageCode { get; set; } = "ua";

        /// <summary>
        /// Cases are tested top to bottom, so a derived type must come before its base:
        /// ArgumentNullException and ArgumentOutOfRangeException before ArgumentException,
        /// JsonReaderException before JsonException, and ObjectDisposedException before
        /// InvalidOperationException. Reordering them would change the status, or make a case
        /// unreachable, which the compiler rejects.
        /// </summary>
        public static ScaleStatuses GetExceptionStatus(this Exception ex)
        {
            var dataType = ScaleStatuses.Exception;

            switch (ex)
            {
                case ArgumentNullException anex:
                    dataType = ScaleStatuses.Exception;
                    break;
                case ArgumentOutOfRangeException aorex:
                    dataType = ScaleStatuses.Exception;
                    break;
                case ArgumentException aex:
                    dataType = ScaleStatuses.ArgumentError;
                    break;
                case IOException ioex:
                    // An IOException wrapping a SocketException is classified by the socket's
                    // error code through a recursive call, so a refused connection gives
                    // ConnectionRefused. Any other IOException counts as TimedOut.
                    dataType = ioex.InnerException is SocketException innerEx ? innerEx.GetExceptionStatus() : ScaleStatuses.TimedOut;
                    break;
                case JsonReaderException jrex:
                    dataType = ScaleStatuses.JsonFormatError;
                    break;
                case JsonException jex:
                    dataType = ScaleStatuses.JsonFormatError;
                    break;
                case NotSupportedException nsex:
                    dataType = ScaleStatuses.Exception;
                    break;
                case ObjectDisposedException odex:       //System.ObjectDisposedException: Cannot access a disposed object.
                    dataType = ScaleStatuses.Exception;
                    break;
                case InvalidOperationException ioex:     //System.InvalidOperationException: Стан сокету перешкоджає виконанню цієї операції.| Resend data after we will get full stream
                    dataType = ScaleStatuses.CommandExecutionError;
                    break;
                case SocketException socketEx:
                    // Five socket error codes map to their own statuses; every other code gets the
                    // generic Exception status.
                    switch (socketEx.SocketErrorCode)
                    {
                        case SocketError.ConnectionRefused:
                            dataType = ScaleStatuses.ConnectionRefused;
                            break;
                        case SocketError.HostNotFound:
                            dataType = ScaleStatuses.HostNotFound;
                            break;
                        case SocketError.HostUnreachable:
                            dataType = ScaleStatuses.HostUnreachable;
                            break;
                        case SocketError.NetworkUnreachable:
                            dataType = ScaleStatuses.NetworkUnreachable;
                            break;
                        case SocketError.TimedOut:
                            dataType = ScaleStatuses.TimedOut;
                            break;
                        default:
                            dataType = ScaleStatuses.Exception;
                            break;
                    }
                    break;
                case TimeoutException aex:
                    dataType = ScaleStatuses.TimedOut;
                    break;
                case UnauthorizedAccessException aex:
                    dataType = ScaleStatuses.UnauthorizedAccess;
                    break;
                case System.Runtime.InteropServices.COMException cex:
                    dataType = ScaleStatuses.Exception;
                    // Logs the COM error code with the stack trace, since the status alone does
                    // not carry it.
                    Log.Fatal($"Stack trace : Error code {cex.ErrorCode} > {ex.StackTrace}");
                    break;
                // Unknown types keep the initial Exception status; the Fatal entries record the
                // type so a case can be added.
                default:
                    Log.Fatal($"Unsupport exception status for type: '{ex.GetType()}'");
                    Log.Fatal($"Stack trace : {ex.StackTrace}");
                    break;
            }
            return dataType;
        }

        /// <summary>
        /// A ServiceCommandsExceptions or ScaleException already holds translated data and is passed
        /// through; any other exception is mapped to a status first.
        /// </summary>
        public static ExceptionAdditionalData AdditionalData(this Exception ex)
        {
            if (ex == null)
                throw new ArgumentNullException(nameof(ex));

            if (ex is ServiceCommandsExceptions srvEx)
            {
                return new ExceptionAdditionalData
                {
                    ErrorCode = srvEx.ErrorCode,
                    ErrorMessage = srvEx.ErrorMessage,
                    ErrorDescription = srvEx.ErrorDescription
                };
            }
            else if (ex is Exceptions.ScaleException scaleEx)
            {
                return new ExceptionAdditionalData
                {
                    ErrorCode = scaleEx.ErrorCode,
                    ErrorMessage = scaleEx.ErrorMessage,
                    ErrorDescription = scaleEx.ErrorDescription
                };
            }
            else
            {
                // The message joins the status description and the exception text. For example,
                // description "D" and message "Port closed" give "D : Port closed", while a blank
                // description leaves just "Port closed".
                var status = ex.GetExceptionStatus();
                var descErr = status.Description(LanguageCode);

                return new ExceptionAdditionalData
                {
                    ErrorCode = status.Code(),
                    ErrorMessage = (!string.IsNullOrWhiteSpace(descErr) ? $"{descErr} : " : "") + (ex.Message ?? ""),
                    ErrorDescription = status.DescriptionAdditional(LanguageCode)
                };
            }
        }

        /// <summary>
        /// Builds the same result shape without an exception. Description "D" with error "busy"
        /// gives "D : busy", and with a null or blank error just "D". A blank description gives the
        /// error itself, or an empty string when the error is null.
        /// </summary>
        public static ExceptionAdditionalData AdditionalData(this ScaleStatuses status, string error = null)
        {
            var descErr = status.Description(LanguageCode);
            return new ExceptionAdditionalData
            {
                ErrorCode = status.Code(),
                ErrorMessage = !string.IsNullOrWhiteSpace(descErr)
                    ? descErr + (string.IsNullOrWhiteSpace(error) ? "" : " : " + error)
                    : error ?? string.Empty,
                ErrorDescription = status.DescriptionAdditional(LanguageCode)
            };
        }

        /// <summary>
        /// Uses the three-argument constructor, so building the exception already logs its message
        /// and description at Fatal level.
        /// </summary>
        public static ServiceCommandsExceptions GetServiceCommandException(this ScaleStatuses status, string error = null)
        {
            var additionalData = AdditionalData(status, error);
            return new ServiceCommandsExceptions(additionalData.ErrorCode, additionalData.ErrorMessage, additionalData.ErrorDescription);
        }
    }

    /// <summary>
    /// These defaults stand when a field is not set: code 9999 and empty texts.
    /// </summary>
    class ExceptionAdditionalData
    {
        public int ErrorCode { get; set; } = 9999;
        public string ErrorMessage { get; set; } = string.Empty;
        public string ErrorDescription { get; set; } = string.Empty;
    }


    class ServiceCommandsExceptions : Exception
    {
        public int ErrorCode { get; private set; } = 9999;
        public string ErrorMessage { get; private set; } = string.Empty;
        public string ErrorDescription { get; private set; } = string.Empty;

        /// <summary>
        /// The message is passed to both the base Exception and ErrorMessage.
        /// </summary>
        public ServiceCommandsExceptions(int errorCode, string message) : base(message)
        {
            Log.Fatal($"({errorCode}) {message}");
            ErrorCode = errorCode;
            ErrorMessage = message;
        }

        public ServiceCommandsExceptions(int errorCode, string message, string description)
                                        : this(errorCode, message)
        {
            Log.Fatal("Error description > " + description);
            ErrorDescription = description;
        }
        //(System.ObjectDisposedException) Cannot access a disposed object. Object name: 'System.Net.Sockets.NetworkStream'.
        public ServiceCommandsExceptions(Exception ex, ScaleStatuses? status = null)
        {
            // With a status, that status gives the code and texts, and ex.Message becomes the
            // detail. Without one, ex is copied or mapped by type through AdditionalData, which
            // throws ArgumentNullException for a null ex. The base constructor gets no message
            // here.
            var ad = status?.AdditionalData(ex.Message) ?? ex.AdditionalData();
            ErrorCode = ad.ErrorCode;
            ErrorDescription = ad.ErrorDescription;
            ErrorMessage = ad.ErrorMessage;
            Log.Fatal($"Exception > ({ErrorCode}) {ErrorMessage}");
        }

        /// <summary>
        /// Hides rather than overrides Exception.Message, so only code holding a
        /// ServiceCommandsExceptions reference sees this text. For example, code 12 with "Timeout"
        /// gives "(12) Timeout", and code 0 gives an empty string.
        /// </summary>
        public string Message
        {
            get { return ErrorCode == 0 ? string.Empty : $"({ErrorCode}) {ErrorMessage}"; }
        }
    }
}
