/*
 * Reads request bodies and checks them against the data types expected by specific POS actions.
 * The ActionExecutingContext overload prefers the raw body and falls back to re-serializing
 * body-bound action arguments. IsValidationRequest then picks a target type from the controller
 * and action route values and validates the text against it. PaymentRequest validates text as a
 * purchase request and turns any exception into error fields instead of throwing.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using CommonClasses;
using CommonClasses.ClassesExtension;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Serilog;

namespace POSServer.Controllers
{
    static class VerificationRequest
    {
        /// <summary>
        /// Copies the request body into memory, from its start when the body can seek.
        /// </summary>
        internal static string getBodyRequest(this HttpContext httpContext)
        {
            MemoryStream ms = new MemoryStream();
            // The body was buffered where the request entered (ControllerLogMiddleware), so after
            // model binding read it, it is rewound and copied whole.
            if (httpContext.Request.Body.CanSeek)
            {
                // A body that cannot seek is copied from its current position, which yields an
                // empty string if it was already read to the end.
                httpContext.Request.Body.Seek(0, SeekOrigin.Begin);
            }
            httpContext.Request.Body.CopyTo(ms);

            ms.Seek(0, SeekOrigin.Begin);
            var requestBody = string.Empty;
            // Disposing the reader also disposes the MemoryStream, while the request body stays
            // open.
            using (var bodyReader = new StreamReader(ms))
            {
                requestBody = bodyReader.ReadToEnd();
            }
            return requestBody;
        }

        internal static string getBodyRequest(this ActionExecutingContext context)
        {
            // Null when the controller is not a ControllerBase. Null, empty and whitespace text
            // all trigger the fallback below.
            string requestBody = (context?.Controller as ControllerBase)?.HttpContext?.getBodyRequest();
            if (string.IsNullOrWhiteSpace(requestBody))
            {
                if (context?.ActionDescriptor is ControllerActionDescriptor controllerActionDescriptor)
                {
                    // Each parameter bound from the body is serialized in turn, so with more than
                    // one, the last match wins. The text is model-bound data re-serialized to
                    // JSON, not the original request bytes.
                    foreach (var parameterDescriptor in controllerActionDescriptor.Parameters)
                    {
                        var bindingSource = parameterDescriptor.BindingInfo?.BindingSource;
                        if (bindingSource != null && !string.IsNullOrEmpty(bindingSource.Id)
                            && bindingSource.Id.Equals("body", StringComparison.OrdinalIgnoreCase))
                        {
                            if (context.ActionArguments.TryGetValue(parameterDescriptor.Name, out object body))
                            {
                                requestBody = JsonConvert.SerializeObject(body);
                            }
                        }
                    }
                }
            }

            return requestBody;
        }

        internal static bool IsValidationRequest(this RouteData routeData, string requestBody, out ValidationRequestData result)
        {
            // Starts as success, so routes not listed below pass without checks.
            result = new ValidationRequestData() { success = true };

            if (routeData != null)
            {
                string controller = (string)routeData.Values["controller"];
                if (controller != null)
                {
                    // Controller and action names are compared case-insensitively. Only the POS
                    // controller's getterminalinfo, deviceregister and purchase actions are
                    // validated.
                    if (string.Compare(controller, "POS", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string action = (string)routeData.Values["action"];

                        if (action != null)
                        {
                            if (string.Compare(action, "getterminalinfo", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // The protocol route value must name a ProtocolType member. When
                                // the value is missing, result becomes null, and body validation
                                // still runs and replaces the enum result.
                                result = routeData.Values["protocol"]?.ToString().VerificationEnum<ProtocolType>();
                                if (result == null || result.success)
                                {
                                    result = requestBody.VerificationJSONData<POSConnectPropertiesBase>();
                                }
                            }
                            else if (string.Compare(action, "deviceregister", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                result = requestBody.VerificationJSONData<DeviceDTO>();
                            }
                            else if (string.Compare(action, "purchase", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                result = requestBody.VerificationJSONData<PerformPurchaseDTO>();
                            }
                        }
                    }
                }
            }

            return result.success;
        }

        internal static ValidationRequestData PaymentRequest(this string request, string lang = null)
        {
            // Starts as a failure, so an exception leaves success false while the code, error and
            // description are filled from the exception's additional data.
            ValidationRequestData paymentRequestValue = new ValidationRequestData() { success = false };

            try
            {
                paymentRequestValue = request.VerificationJSONData<PerformPurchaseDTO>();
            }
            catch (Exception ex)
            {
                CommonClasses.Logger.Console.Log(ex.Message ?? "", CommonClasses.Logger.LogType.Fatal);

                ExceptionAdditionalData ead = ex.AdditionalData();
                paymentRequestValue.code = ead.ErrorCode;
                paymentRequestValue.error = ead.ErrorMessage;
                paymentRequestValue.description = ead.ErrorDescription;
            }

            return paymentRequestValue;
        }
    }
}
