/*
 * Turns exceptions into error codes and localized messages. GetErrorType maps an exception to an
 * ErrorType, GetErrorData builds an ErrorData from it, and GetRootException unwraps inner
 * exceptions for aggregate cases. Messages and solutions come from ErrorHelper in the language
 * held by the static LanguageCode, which every caller in the process shares. Exception types the
 * mapping does not recognize are logged as fatal through Serilog.
 */
using Newtonsoft.Json;
using POSServer;
using Serilog;
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Diagnostics;
using System.ServiceProcess;
using System.Management;

namespace CommonClasses.SystemErrors
{
    public static class SystemErrors
    {
        /// <summary>
        /// Default language code for every lookup until LanguageCode is reassigned. The setter
        /// accepts any string without checks.
        /// </summary>
        private static string langCode = "ua";
        
        public static string LanguageCode
        {
            get
            {
                return langCode;
            }
            set
            {
                 langCode = value;
            }
        }

        /// <summary>
        /// Follows InnerException links down to the deepest one. An exception with no inner
        /// exception is returned as is.
        /// </summary>
        private static Exception GetRootException(this Exception ex)
        {
            Exception retEx = ex;
            while (retEx.InnerException != null)
                retEx = retEx.InnerException;
            return retEx;
        }
        public static ErrorType GetErrorType(this Exception ex)
        {
            ErrorType err = ErrorType.Unknown;

            // An AggregateException is not classified here. Each inner exception is logged and
            // Unknown is returned.
            var aggEx = ex as AggregateException;
            if (aggEx != null)
            {
                foreach (var e in aggEx.InnerExceptions)
                {
                    Log.Fatal("Type       : " + e.GetType().Name + Environment.NewLine +
                              "Message    : " + e.Message + Environment.NewLine +
                              "Stack trace: " + e.StackTrace);
                }
                return err;
            }

            // Order matters here. ArgumentNullException and ArgumentOutOfRangeException derive
            // from ArgumentException, so they must be tested first or they would map to
            // ArgumentException.
            if (ex is ArgumentNullException)
            {
                err = ErrorType.ArgumentNullException;
                return err;
            }
            if (ex is ArgumentOutOfRangeException)
            {   
                err = ErrorType.ArgumentOutOfRangeException ;
                return err;
            }
            if (ex is ArgumentException)
            {
                err = ErrorType.ArgumentException;
                return err;
            }
            if (ex is IOException)
            {
                // A socket failure wrapped in an IOException is classified by its socket error.
                // For example, an inner ConnectionRefused gives SocketException_ConnectionRefused.
                err = (ex.InnerException is SocketException) ? GetErrorType(ex.InnerException) : ErrorType.IOException;
                return err;
            }
            // Newtonsoft's JsonReaderException derives from JsonException, so it is checked first.
            if (ex is JsonReaderException)
            {
                err = ErrorType.JsonReaderException;
                return err;
            }
            if (ex is JsonException)
            {
                err = ErrorType.JsonException;
                return err;
            }
            if (ex is NotSupportedException)
            {
                err = ErrorType.NotSupportedException;
                return err;
            }
            // ObjectDisposedException derives from InvalidOperationException, so it is tested
            // before it.
            if (ex is ObjectDisposedException)
            {
                err = ErrorType.ObjectDisposedException;
                return err;
            }
            if (ex is InvalidOperationException)
            {
                err = ErrorType.InvalidOperationException;
                return err;
            }
            if (ex is SocketException)
            {
                switch ((ex as SocketException).SocketErrorCode)
                {
                    case SocketError.ConnectionRefused:
                        err = ErrorType.SocketException_ConnectionRefused;
                    break;

                    case SocketError.HostNotFound:
                        err = ErrorType.SocketException_HostNotFound;
                    break;

                    case SocketError.HostUnreachable:
                        err = ErrorType.SocketException_HostUnreachable;
                    break;

                    case SocketError.NetworkUnreachable:
                        err = ErrorType.SocketException_NetworkUnreachable;
                    break;

                    case SocketError.TimedOut:
                        err = ErrorType.SocketException_TimedOut;
                    break;

                    // Any other socket error code is logged and reported with the generic socket
                    // type.
                    default:
                        Log.Fatal(string.Format("Unsupport exception status for type: '{0}'", ex.GetType()));
                        Log.Fatal("Stack trace : " + ex.StackTrace);
                        err = ErrorType.SocketException_Exception;
                    break;
                }
                return err;
            }
            if (ex is System.TimeoutException)
            {
                err = ErrorType.TimeoutException;
                return err;
            }
            if (ex is UnauthorizedAccessException)
            {
                err = ErrorType.UnauthorizedAccessException;
                return err;
            }

            var comEx = ex as COMException;
            if (comEx != null)
            {
                err = ErrorType.COMException;
                Log.Fatal(string.Format("Stack trace : Error code {0} > {1}", comEx.ErrorCode, ex.StackTrace));
                return err;
            }

            // Reached only when no type above matched, so err is still Unknown.
            Log.Fatal(string.Format("Unsupport exception status for type: '{0}'", ex.GetType()));
            Log.Fatal("Stack trace : " + ex.StackTrace);

            return err;
        }

        public static ErrorData GetErrorData(this Exception ex)
        {
            if (ex == null)
                throw new ArgumentNullException("ex");

            // Service command exceptions already carry a code, message and description, so these
            // are copied through without classification.
            var spex = ex as ServiceCommandsExceptions;
            if (spex != null)
                return new ErrorData
                {
                    Code = spex.ErrorCode,
                    Message = spex.ErrorMessage,
                    Description = spex.ErrorDescription
                };

            var aggEx = ex as AggregateException;
            if (aggEx != null)
            {
                var errMsg = string.Empty;
                // Flatten unwraps nested aggregates, and each inner exception is reduced to its
                // root and becomes one line. For example, two failures give "msg1 : text1" and
                // "msg2 : text2" separated by a newline. Description stays unset here.
                foreach (var e in aggEx.Flatten().InnerExceptions)
                {
                    if (!string.IsNullOrEmpty(errMsg))
                        errMsg += Environment.NewLine;

                    Exception root_ex = GetRootException(e);
                    var err = GetErrorType(root_ex);

                    errMsg += ErrorHelper.GetLocalizedMessage(err, LanguageCode) + " : " + root_ex.Message;
                }
                // The whole group gets the ExecutionError code rather than the code of any single
                // inner exception.
                return new ErrorData
                {
                    Code = ErrorType.ExecutionError.Code(),
                    Message = errMsg
                };
            }


            var errType = ex.GetErrorType();
            var errMessage = ErrorHelper.GetLocalizedMessage(errType, LanguageCode);
            var errSolution = ErrorHelper.GetLocalizedSolution(errType, LanguageCode);

            // When no localized message exists, the raw exception message is used alone, with null
            // turned into an empty string. Description carries the localized solution text.
            return new ErrorData()
            {
                Code = errType.Code(),
                Message = (!string.IsNullOrWhiteSpace(errMessage)) ? errMessage + " : " + ex.Message : ex.Message ?? "",
                Description = errSolution
            };
        }
    }
}
