using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace CommonClasses.Logger
{
    public enum LogType
    {
        Debug,
        Info,
        Fatal,
    }

    /// <summary>
    /// A log line at a level: into the server log once it is configured, to the console before.
    /// </summary>
    public static class Console
    {
        public static void Log(string message, LogType type)
        {
            var level = type == LogType.Fatal ? LogEventLevel.Fatal : type == LogType.Debug ? LogEventLevel.Debug : LogEventLevel.Information;
            if (Serilog.Log.Logger is Serilog.Core.Logger)
                Serilog.Log.Write(level, "{Message:l}", message);
            else
                System.Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | [{type}] | {message}");
        }
    }

    /// <summary>
    /// Gives a driver its own log file, LogFileName_YYYYMMDD.log in the request's log folder (or
    /// the root one); an empty LogFileName logs to the server log.
    /// </summary>
    public abstract class LoggerContext
    {
        private static readonly AsyncLocal<string> pathToLogs = new AsyncLocal<string>();
        private static readonly ConcurrentDictionary<string, ILogger> loggers = new ConcurrentDictionary<string, ILogger>();
        private ILogger logger;

        public static string PathToLogs { get => pathToLogs.Value; set => pathToLogs.Value = value; }
        public static string RootPathToLogs { get; set; }
        public static string DefaultLogFileName { get; set; }

        public abstract string LogFileName { get; }

        public ILogger Logger => logger ??= CreateLogger();

        private ILogger CreateLogger()
        {
            if (string.IsNullOrWhiteSpace(LogFileName))
                return Log.Logger;

            var folder = string.IsNullOrWhiteSpace(PathToLogs) ? RootPathToLogs ?? "logs" : PathToLogs;
            var file = Path.GetFullPath(Path.Combine(folder, LogFileName + "_.log"));
            return loggers.GetOrAdd(file, f => new LoggerConfiguration()
                .MinimumLevel.Debug()
                .Enrich.With(new ConnectionIdEnricher())
                .WriteTo.File(f, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {ConnectionId}{Message:lj}{NewLine}{Exception}", rollingInterval: RollingInterval.Day, shared: true)
                .WriteTo.Logger(Log.Logger)
                .CreateLogger());
        }
    }

    /// <summary>
    /// Adds the request's connection id as "ConnectionId" ("id | ", empty outside a request).
    /// </summary>
    public class ConnectionIdEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            var id = ConnectionContext.ConnectionId;
            logEvent.AddPropertyIfAbsent(new LogEventProperty("ConnectionId", new ScalarValue(new Label(string.IsNullOrEmpty(id) ? "" : id + " | "))));
        }

        /// <summary>
        /// Text a template writes without quotes.
        /// </summary>
        private sealed class Label
        {
            private readonly string text;
            public Label(string text) => this.text = text;
            public override string ToString() => text;
        }
    }

    /// <summary>
    /// Writes events to the console with the given output template.
    /// </summary>
    public class CustomConsoleSink : ILogEventSink
    {
        private readonly MessageTemplateTextFormatter formatter;

        public CustomConsoleSink(string outputTemplate, IFormatProvider formatProvider)
        {
            formatter = new MessageTemplateTextFormatter(outputTemplate, formatProvider);
        }

        public void Emit(LogEvent logEvent)
        {
            var writer = new StringWriter();
            formatter.Format(logEvent, writer);
            System.Console.Write(writer.ToString());
        }
    }
}
