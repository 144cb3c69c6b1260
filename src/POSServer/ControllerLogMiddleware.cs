/*
 * ASP.NET Core middleware that gives each request a random eight-character connection id and sets
 * shared logging context before passing the request on. The id goes into HttpContext.Items and
 * into the static ConnectionContext along with the route's device_id. The log folder becomes a
 * per-controller subfolder of the root log path.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Threading.Tasks;
using System;
using System.IO;
using System.Security.Cryptography;

namespace POSServer
{
    public class ControllerLogMiddleware
    {
        private readonly RequestDelegate _next;

        private string GenerateConnectionId()
        {
            var chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var connectionIdBytes = new byte[8];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(connectionIdBytes);
            }
            var connectionId = new char[8];
            for (int i = 0; i < connectionId.Length; ++i)
            {
                // Each random byte (0 to 255) is mapped onto the 62 characters by remainder, e.g.
                // byte 200 gives 200 % 62 = 14, which is 'O'.
                connectionId[i] = chars[connectionIdBytes[i] % chars.Length];
            }
            return new string(connectionId);
        }

        public ControllerLogMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            var routerData = context.GetRouteData();
            // A missing controller value falls back to "server". The name is lower-cased below, so
            // controller "Device" logs under RootPathToLogs/device.
            string controller = routerData?.Values["controller"]?.ToString() ?? "server";
            string connectionId = GenerateConnectionId();
            context.Items["ConnectionId"] = connectionId;
            CommonClasses.ConnectionContext.ConnectionId = connectionId;
            CommonClasses.ConnectionContext.DeviceId = routerData?.Values["device_id"]?.ToString();
            CommonClasses.Logger.LoggerContext.PathToLogs = Path.Combine(CommonClasses.Logger.LoggerContext.RootPathToLogs, controller.ToLower());
            // The body stays readable after model binding, for the validation filter.
            context.Request.EnableBuffering();

            await _next.Invoke(context);
        }

    }
}
