/*
 * Runs the web host as a Windows service. RunAsCustomService wraps the host in a WebHostService
 * subclass and hands it to the service control manager. The start and stop callbacks simply pass
 * through to the base class.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.ServiceProcess;

namespace POSServer
{
    class WebHostService : Microsoft.AspNetCore.Hosting.WindowsServices.WebHostService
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
            // ServiceBase.Run does not return until the service stops, and it succeeds only when
            // the process was launched by the service control manager.
            ServiceBase.Run(webHostService);
        }
    }
}
