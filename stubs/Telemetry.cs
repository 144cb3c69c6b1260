// Stand-in for the remote analytics collector: the LoggingService sink accepts the analytics
// events and sends nothing; SetClientID only records the client id the events would carry.
using Serilog;
using Serilog.Configuration;

namespace POSServer.AnaliticServices
{
    public static class SerilogLoggingService
    {
        public static string ClientID { get; private set; }

        public static void SetClientID(ILogger logger, string clientId)
        {
            ClientID = clientId;
            logger?.Information($"Analytics client id > {clientId}");
        }

        public static LoggerConfiguration LoggingService(this LoggerSinkConfiguration sinkConfiguration, string endpointUrl)
        {
            return sinkConfiguration.Sink(new Sentry.Serilog.DroppingSink());
        }
    }
}
