/*
 * An MVC action filter that checks request bodies before a controller action runs. For a POST or
 * PUT with a body, it requires a JSON content type and validates the body against the route
 * through IsValidationRequest. On success it passes the parsed data on through HttpContext.Items.
 * On failure it sets context.Result, which stops the action from running.
 */
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.Response;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Text.Json;

namespace POSServer.Controllers
{
    class ValidationFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            // WebSocket requests return here, before any check, logging or the base call.
            if (context.HttpContext.WebSockets.IsWebSocketRequest)
            {
                return;
            }

            var req = context.HttpContext.Request;
            if (req.Method == HttpMethods.Post || req.Method == HttpMethods.Put)
            {
                // ContentLength is null when the header is missing, the comparison is then false,
                // and such requests are not checked.
                if (req.ContentLength > 0)
                {
                    // A missing content type counts as JSON. The match is a case-sensitive
                    // substring test, so "application/json; charset=utf-8" passes.
                    if (req.ContentType?.Contains("application/json") ?? true)
                    {
                        var routeData = context.RouteData;
                        if (routeData != null)
                        {
                            var requestBody = VerificationRequest.getBodyRequest(context);
                            if (routeData.IsValidationRequest(requestBody, out ValidationRequestData res))
                            {
                                // Stored under "jsonData" so that later stages of the same request
                                // can read the validated data.
                                context.HttpContext.Items["jsonData"] = res?.result;

                                if (context.RouteData.Values.TryGetValue("action", out object action))
                                {
                                    if (action is string stringAction
                                        && stringAction == "GetTerminalInfo"
                                        && context.ActionArguments.ContainsKey("connectParamsDTO")
                                        )
                                    {
                                        // Adds the action name as an extra argument only for
                                        // GetTerminalInfo calls that were bound with
                                        // connectParamsDTO.
                                        context.ActionArguments.Add("arg_test", action);
                                    }
                                }
                            }
                            else
                            {
                                // The same code and error text go into ModelState under three keys
                                // and into a 400 ValidationError body. Setting Result means the
                                // action does not run.
                                context.ModelState.AddModelError("loc", $"{res.code}: {res.error}");
                                context.ModelState.AddModelError("msg", $"{res.code}: {res.error}");
                                context.ModelState.AddModelError("data", requestBody ?? "");

                                context.Result = new BadRequestObjectResult(
                                    new CommonClasses.Response.ValidationError()
                                    {
                                        ErrorMessage = $"{res.code}: {res.error}"
                                    });
                            }
                        }
                    }
                    else
                    {
                        // Answers 415 without touching ModelState, so the log block below records
                        // it only if ModelState was already invalid.
                        context.Result = new ContentResult() 
                        {
                            StatusCode = 415, 
                            Content="Content type must be application/json"
                        };
                    }
                }
            }

            // Logs only when ModelState is invalid, which covers failures from model binding as
            // well as from the validation above.
            if (!context.ModelState.IsValid)
            {
                var resultBadRequest = context.Result as BadRequestObjectResult;
                if (resultBadRequest != null)
                {
                    Log.Error(JsonConvert.SerializeObject(resultBadRequest.Value));
                }
                else
                {
                    Log.Error(context.Result?.ToString());
                }
            }
            base.OnActionExecuting(context);
        }
    }
}
