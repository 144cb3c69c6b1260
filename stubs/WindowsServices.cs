// Stand-in for Microsoft.AspNetCore.Hosting.WindowsServices (not served here): a ServiceBase that
// starts the web host when the service control manager starts the service and stops it on stop.
// ServiceBase.Run needs Windows; elsewhere it throws.
using System.ServiceProcess;
using Microsoft.AspNetCore.Hosting;

namespace Microsoft.AspNetCore.Hosting.WindowsServices
{
    public class WebHostService : ServiceBase
    {
        private readonly IWebHost host;

        public WebHostService(IWebHost host)
        {
            this.host = host;
        }

        protected sealed override void OnStart(string[] args)
        {
            OnStarting(args);
            host.Start();
            OnStarted();
        }

        protected sealed override void OnStop()
        {
            OnStopping();
            host.StopAsync().GetAwaiter().GetResult();
        }

        protected virtual void OnStarting(string[] args) { }

        protected virtual void OnStarted() { }

        protected virtual void OnStopping() { }
    }
}
