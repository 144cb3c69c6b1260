/*
 * Wraps the request data of one controller command. If a validation filter stored an object of
 * type T in HttpContext.Items, that object is reused; otherwise the JSON body or a given text is
 * parsed with VerificationJSONData. A failure becomes an ErrorResponse rather than an exception,
 * and disposing removes the stored item.
 */
using System;
using CommonClasses;
using CommonClasses.ClassesExtension;
using Microsoft.AspNetCore.Http;
using POSServer.Interface;

namespace POSServer.Controllers
{
    /// <summary>
    /// The request data of one command: the body the validation filter parsed into
    /// HttpContext.Items["jsonData"], or a JSON text. It never throws; when no data could be read,
    /// isDataReading is false and errorResponse tells why.
    /// </summary>
    class ControllerExecution<T> : IDisposable where T : class
    {
        private readonly HttpContext context;

        public bool isDataReading { get; }
        public T bodyData { get; }
        public ErrorResponse errorResponse { get; }

        public ControllerExecution(HttpContext context)
        {
            this.context = context;
            // An item of another type gives null here, and the body is read instead.
            bodyData = context?.Items["jsonData"] as T;
            if (bodyData == null && context != null)
            {
                var parsed = Read(context.getBodyRequest(), out var error);
                bodyData = parsed;
                errorResponse = error;
            }
            isDataReading = bodyData != null;
            // Covers a null context, where nothing was read and Read was never called.
            if (!isDataReading && errorResponse == null)
                errorResponse = Error(TerminalStatuses.ValueIsNullOrEmpty.Code(), TerminalStatuses.ValueIsNullOrEmpty.Description(ServiceCommand.Language), TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(ServiceCommand.Language));
        }

        public ControllerExecution(string data)
        {
            bodyData = Read(data, out var error);
            errorResponse = error;
            isDataReading = bodyData != null;
        }

        private static T Read(string data, out ErrorResponse error)
        {
            var res = data.VerificationJSONData<T>(ServiceCommand.Language);
            // A parse that succeeds with a null result still fails, with code ValueIsNullOrEmpty;
            // a failed parse keeps the parser's code. The parser's error text becomes description,
            // and its description becomes error.
            error = res.success && res.result != null ? null
                : Error(res.success ? TerminalStatuses.ValueIsNullOrEmpty.Code() : res.code, res.error ?? TerminalStatuses.ValueIsNullOrEmpty.Description(ServiceCommand.Language), res.description);
            return res.result as T;
        }

        private static ErrorResponse Error(int code, string description, string error) =>
            new ErrorResponse { success = false, code = code, description = description, error = error };

        public void Dispose()
        {
            context?.Items.Remove("jsonData");
        }
    }
}
