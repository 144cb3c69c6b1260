// Stand-in for the Sentry.Serilog package (not served here): WriteTo.Sentry runs the options
// callback, as the real sink does while the logger is built, and adds a sink that sends nothing.
using System;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog
{
    public class SentrySerilogOptions
    {
        public LogEventLevel MinimumBreadcrumbLevel { get; set; }
        public LogEventLevel MinimumEventLevel { get; set; }
        public Dsn Dsn { get; set; }
        public bool AttachStacktrace { get; set; }
        public bool SendDefaultPii { get; set; }
    }

    public static class SentrySinkExtensions
    {
        public static LoggerConfiguration Sentry(this LoggerSinkConfiguration sinkConfiguration, Action<SentrySerilogOptions> configure)
        {
            var options = new SentrySerilogOptions();
            configure?.Invoke(options);
            return sinkConfiguration.Sink(new DroppingSink(), options.MinimumEventLevel);
        }
    }

    /// <summary>
    /// Accepts events and sends nothing.
    /// </summary>
    public class DroppingSink : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
        }
    }
}
