using System;
using CommonClasses.SystemErrors;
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
        public static string LanguageCode { get => SystemErrors.SystemErrors.LanguageCode; set => SystemErrors.SystemErrors.LanguageCode = value; }

        /// <summary>
        /// Code and texts of the exception as SystemErrors.GetErrorData maps it; a
        /// ServiceCommandsExceptions passes its own data through.
        /// </summary>
        public static ExceptionAdditionalData AdditionalData(this Exception ex)
        {
            var data = ex.GetErrorData();
            return new ExceptionAdditionalData
            {
                ErrorCode = data.Code,
                ErrorMessage = data.Message,
                ErrorDescription = data.Description
            };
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
        /// TerminalStatuses.Exception (9999) is the code used when none is set.
        /// </summary>
        public int ErrorCode { get; set; } = TerminalStatuses.Exception.Code();
        public string ErrorMessage { get; set; } = string.Empty;
        public string ErrorDescription { get; set; } = string.Empty;
    }

    /// <summary>
    /// Exception carrying a ready error code and texts.
    /// </summary>
    public class ServiceCommandsExceptions : Exception
    {
        public int ErrorCode { get; private set; } = TerminalStatuses.Exception.Code();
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
