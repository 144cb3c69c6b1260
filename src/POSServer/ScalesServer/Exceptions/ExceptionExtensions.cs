/*
 * Converts system exceptions into scale statuses and ScaleException instances. GetScaleStatus maps
 * an exception type, or a socket error code, to a ScaleStatuses value and logs types it does not
 * know. ToScaleException on an exception reuses that mapping and appends an optional description
 * to the message. It then hands off to ToScaleException on the status. That overload fills the
 * code, a localized message and an additional description, using the shared language code.
 */
using Serilog;
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace POSServer.ScalesServer.Exceptions
{
    internal static class ExceptionExtensions
    {
        /// <summary>
        /// Shared by every caller in the process. It is passed to Description and
        /// DescriptionAdditional when a ScaleException is built, so changing LanguageCode affects
        /// all later exceptions.
        /// </summary>
        private static string langCode = "ua";

        /// <summary>
        /// Язык описания ошибки.
        /// </summary>
        public static string LanguageCode { get => langCode; set => langCode = value; }

        /// <summary>
        /// Получить ScaleStatus по системному исключению.
        /// </summary>
        /// <param name="ex">Системное исключение.</param>
        /// <returns>Возвращает статус.</returns>
        public static ScaleStatuses GetScaleStatus(this Exception ex)
        {
            var res = ScaleStatuses.Exception;
            // The first matching case wins. ArgumentNullException and ArgumentOutOfRangeException
            // derive from ArgumentException, so they come first to map to Exception instead of
            // ArgumentError. Likewise JsonReaderException precedes JsonException, and
            // ObjectDisposedException precedes InvalidOperationException.
            switch (ex)
            {
                case ArgumentNullException eX:
                    res = ScaleStatuses.Exception;
                    break;

                case ArgumentOutOfRangeException eX:
                    res = ScaleStatuses.Exception;
                    break;

                case ArgumentException eX:
                    res = ScaleStatuses.ArgumentError;
                    break;

                case System.IO.IOException eX:
                    // An IOException wrapping a SocketException is mapped by the socket error code
                    // through a recursive call. For example, a refused connection yields
                    // ConnectionRefused rather than CommandExecutionError.
                    if(eX.InnerException is SocketException sEx)
                    {
                        res = sEx.GetScaleStatus();
                    }
                    else
                    {
                        res = ScaleStatuses.CommandExecutionError;
                    }
                    break;

                case Newtonsoft.Json.JsonReaderException eX:
                    res = ScaleStatuses.JsonFormatError;
                    break;

                case Newtonsoft.Json.JsonException eX:
                    res = ScaleStatuses.JsonFormatError;
                    break;

                case NotSupportedException eX:
                    res = ScaleStatuses.Exception;
                    break;

                case ObjectDisposedException eX:
                    res = ScaleStatuses.Exception;
                    break;

                case InvalidOperationException eX:
                    res = ScaleStatuses.CommandExecutionError;
                    break;

                case SocketException eX:
                    switch (eX.SocketErrorCode)
                    {
                        case SocketError.ConnectionRefused:
                            res = ScaleStatuses.ConnectionRefused;
                            break;

                        case SocketError.HostNotFound:
                            res = ScaleStatuses.HostNotFound;
                            break;

                        case SocketError.HostUnreachable:
                            res = ScaleStatuses.HostUnreachable;
                            break;

                        case SocketError.NetworkUnreachable:
                            res = ScaleStatuses.NetworkUnreachable;
                            break;

                        case SocketError.TimedOut:
                            res = ScaleStatuses.TimedOut;
                            break;

                        // Socket error codes not listed above fall back to the generic Exception
                        // status.
                        default:
                            res = ScaleStatuses.Exception;
                            break;
                    }
                    break;

                case TimeoutException eX:
                    res = ScaleStatuses.TimedOut;
                    break;

                case UnauthorizedAccessException eX:
                    res = ScaleStatuses.UnauthorizedAccess;
                    break;

                case COMException eX:
                    res = ScaleStatuses.Exception;
                    Log.Fatal($"Stack trace : Error code {eX.ErrorCode} > {ex.StackTrace}");
                    break;

                default:
                    // Unlisted exception types keep the initial Exception status and are logged
                    // with their type and stack trace.
                    Log.Fatal($"Unsupport exception status for type: '{ex.GetType()}'");
                    Log.Fatal($"Stack trace : {ex.StackTrace}");
                    break;
            }

            return res;
        }

        /// <summary>
        /// Преобразовать системное исключение в пользовательское исключение сервера весов.
        /// </summary>
        /// <param name="ex">Системное исключение.</param>
        /// <param name="description">Описание.</param>
        /// <returns>Пользовательское исключение сервера весов.</returns>
        public static ScaleException ToScaleException(this Exception ex, string description = null)
        {
            if (ex == null)
            {
                throw new ArgumentNullException(nameof(ex));
            }

            // A ScaleException is returned unchanged, so its code and message are neither remapped
            // nor combined with the description.
            if (ex is ScaleException ex2)
            {
                return ex2;
            }

            var status = GetScaleStatus(ex);

            string message;

            // Example: message "Port closed" with description "COM3" becomes "Port closed =>
            // COM3". A blank description leaves the message as it is.
            if (!string.IsNullOrWhiteSpace(description))
            {
                message = ex.Message + " => " + description;
            }
            else
            {
                message = ex.Message ?? string.Empty;
            }

            return status.ToScaleException(message);
        }

        /// <summary>
        /// Создать экземпляр пользовательского исключения.
        /// </summary>
        /// <param name="status">Статус исключения.</param>
        /// <param name="error">Cообщение об ошибке.</param>
        /// <returns>Экземпляр пользовательского исключения сервера весов.</returns>
        public static ScaleException ToScaleException(this ScaleStatuses status, string error = null)
        {
            string statusMessage = status.Description(langCode);

            // Built with the parameterless constructor and initializers, so nothing is logged here
            // and Exception.Message keeps its default text. ErrorMessage reads "status text :
            // error", or just the status text when error is blank, or just error when the status
            // text is blank.
            return new ScaleException
            {
                ErrorCode = status.Code(),
                ErrorMessage = string.IsNullOrWhiteSpace(statusMessage) ? error ?? string.Empty : statusMessage + (string.IsNullOrWhiteSpace(error) ? string.Empty : " : " + error),
                ErrorDescription = status.DescriptionAdditional(langCode)
            };
        }
    }
}
