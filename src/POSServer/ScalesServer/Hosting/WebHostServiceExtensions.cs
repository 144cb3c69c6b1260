/*
 * Runs an ASP.NET Core web host as a Windows service, through a subclass whose start and stop
 * hooks only call the base class. The constructor resolves a logger from the host's services, so
 * it throws if none is registered.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.ServiceProcess;

namespace POSServer.ScalesServer.Hosting
{
    internal class WebHostService : Microsoft.AspNetCore.Hosting.WindowsServices.WebHostService
    {
        private ILogger _logger;

        public WebHostService(IWebHost host) : base(host)
        {
            _logger = host.Services.GetRequiredService<ILogger<WebHostService>>();
        }

        protected override void OnStarting(string[] args)
        {
            base.OnStarting(args);
        }

        protected override void OnStarted()
        {
            base.OnStarted();
        }

        protected override void OnStopping()
        {
            base.OnStopping();
        }
    }

    internal static class WebHostServiceExtensions
    {
        public static void RunAsCustomService(this IWebHost host)
        {
            var webHostService = new WebHostService(host);
            // ServiceBase.Run blocks until the service stops, so code after RunAsCustomService
            // runs only at shutdown.
            ServiceBase.Run(webHostService);
        }
    }
}
