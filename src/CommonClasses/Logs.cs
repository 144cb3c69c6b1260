/*
 * Builds Serilog configurations that write to a daily rolling file, forward fatal events to Sentry
 * and send events to a remote logging service, adding a console sink only when the log path
 * contains "pos_" or "scales_". Both loggerConfiguration overloads first resolve a bare file name
 * against LoggerContext's log folder and create that folder under a shared lock, then build the
 * same pipeline; they differ only in where the logging-service endpoint comes from. The returned
 * configuration is not yet a logger, so the caller still has to create one from it. The class also
 * deletes old log files, either synchronously, as an awaitable task, or fire-and-forget.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Sentry.Serilog;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.File;
using Serilog.Sinks.SystemConsole.Themes;
using POSServer.AnaliticServices;
using CommonClasses.Logger;

namespace CommonClasses
{
    public static class Logs
    {
        /// <summary>
        /// General settings logging
        /// </summary>
        public static LoggerConfiguration loggerConfiguration(string logsFile, int daysFileCountLimit, string SentryPointLog)
        {
            new AnsiConsoleTheme(new System.Collections.Generic.Dictionary<ConsoleThemeStyle, string>
            {
                [ConsoleThemeStyle.Text] = "\x1b[37m",      // White
                [ConsoleThemeStyle.SecondaryText] = "\x1b[37m", // White
                [ConsoleThemeStyle.TertiaryText] = "\x1b[90m",  // Gray
                [ConsoleThemeStyle.Invalid] = "\x1b[31m",      // Red
                [ConsoleThemeStyle.Null] = "\x1b[1;30m",       // Dark Gray
                [ConsoleThemeStyle.Name] = "\x1b[37m",         // White
                [ConsoleThemeStyle.String] = "\x1b[36m",       // Cyan
                [ConsoleThemeStyle.Number] = "\x1b[32m",       // Green
                [ConsoleThemeStyle.Boolean] = "\x1b[32m",      // Green
                [ConsoleThemeStyle.Scalar] = "\x1b[32m",       // Green
                [ConsoleThemeStyle.LevelVerbose] = "\x1b[37m",
                [ConsoleThemeStyle.LevelDebug] = "\x1b[37m",
                [ConsoleThemeStyle.LevelInformation] = "\x1b[37m",
                [ConsoleThemeStyle.LevelWarning] = "\x1b[33m", // Yellow
                [ConsoleThemeStyle.LevelError] = "\x1b[31m",    // Red
                [ConsoleThemeStyle.LevelFatal] = "\x1b[1;31m"  // Bright Red
            });

            // Path.GetDirectoryName gives an empty string for a bare name, so for example
            // "pos_server.log" with LoggerContext.PathToLogs "/opt/app/logs" becomes
            // "/opt/app/logs/pos_server.log"; a blank PathToLogs falls back to RootPathToLogs.
            var pathToLogs = Path.GetDirectoryName(logsFile);
            if (string.IsNullOrEmpty(pathToLogs))
            {

                pathToLogs = string.IsNullOrWhiteSpace(LoggerContext.PathToLogs) ? LoggerContext.RootPathToLogs : LoggerContext.PathToLogs;
                logsFile = Path.Combine(pathToLogs, logsFile);
            }
            // The static lock keeps concurrent configuration calls from racing on the check and
            // the create; a creation failure is only logged, and building the configuration
            // carries on.
            lock (lockObject)
            {
                try
                {
                    if (!Directory.Exists(pathToLogs))
                    {
                        Directory.CreateDirectory(pathToLogs);
                    }
                }
                catch (Exception ex)
                {
                    Log.Fatal($"Verify log directory > {ex.Message}", ex);
                }
            }
            // This overload always sends to this fixed endpoint, while the four-argument overload
            // takes it from the caller.
            string LoggingPoint = "https://telemetry.example";

            // MinimumLevel.Debug drops Verbose events before any sink, so the file sink's Verbose
            // threshold in practice admits Debug and above. The file rolls daily, shared lets
            // several processes write the same file, writing to a day's file stops at 1073741824
            // bytes (1 GiB) because rolling on size is not enabled, and only the newest
            // daysFileCountLimit files are kept. ConnectionIdEnricher supplies the ConnectionId
            // that the console template prints, and the single ClientInfoBaseDTO created here is
            // attached to every event.
            var LConfig = new LoggerConfiguration()
                             .MinimumLevel.Debug()
                             .Enrich.With(new ConnectionIdEnricher())
                             .WriteTo
                             .File(path: logsFile, restrictedToMinimumLevel: LogEventLevel.Verbose, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1073741824, shared: true, rollingInterval: RollingInterval.Day, retainedFileCountLimit: daysFileCountLimit, encoding: System.Text.Encoding.UTF8)
                             .WriteTo.Sentry(o =>
                             {
                                 // Both thresholds are Fatal, so only fatal events reach Sentry
                                 // and Error or lower stays in the file and the logging service.
                                 o.MinimumBreadcrumbLevel = LogEventLevel.Fatal;
                                 o.MinimumEventLevel = LogEventLevel.Fatal;
                                 o.Dsn = new Sentry.Dsn(SentryPointLog);
                                 o.AttachStacktrace = true;
                                 o.SendDefaultPii = true;

                             })
                             .Enrich.FromLogContext()
                             .Enrich.WithProperty("ClientInfoBase", new ClientInfoBaseDTO(), destructureObjects: true)
                             .WriteTo
                             .LoggingService(LoggingPoint);

            // The match is case-insensitive and runs on the whole resolved path, so a folder such
            // as "/data/POS_logs/app.log" enables the console too, not just the file name.
            if (logsFile.IndexOf("pos_", StringComparison.OrdinalIgnoreCase) >= 0
                 || logsFile.IndexOf("scales_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // WriteTo.Sink adds the sink to LConfig itself and returns that same
                // configuration, so discarding the result loses nothing.
                _ = LConfig.WriteTo.Sink(new CustomConsoleSink("{Timestamp:yyyy-MM-dd HH:mm:ss} | [{Level:u3}] | {ConnectionId}{Message:lj}{NewLine}{Exception}", System.Globalization.CultureInfo.CurrentCulture));
            }

            return LConfig;

        }

        /// <summary>
        /// Same steps as the three-argument overload, except that the logging-service endpoint
        /// comes from LoggingPointLog.
        /// </summary>
        public static LoggerConfiguration loggerConfiguration(string logsFile, int daysFileCountLimit, string SentryPointLog, string LoggingPointLog)
        {
            new AnsiConsoleTheme(new System.Collections.Generic.Dictionary<ConsoleThemeStyle, string>
            {
                [ConsoleThemeStyle.Text] = "\x1b[37m",      // White
                [ConsoleThemeStyle.SecondaryText] = "\x1b[37m", // White
                [ConsoleThemeStyle.TertiaryText] = "\x1b[90m",  // Gray
                [ConsoleThemeStyle.Invalid] = "\x1b[31m",      // Red
                [ConsoleThemeStyle.Null] = "\x1b[1;30m",       // Dark Gray
                [ConsoleThemeStyle.Name] = "\x1b[37m",         // White
                [ConsoleThemeStyle.String] = "\x1b[36m",       // Cyan
                [ConsoleThemeStyle.Number] = "\x1b[32m",       // Green
                [ConsoleThemeStyle.Boolean] = "\x1b[32m",      // Green
                [ConsoleThemeStyle.Scalar] = "\x1b[32m",       // Green
                [ConsoleThemeStyle.LevelVerbose] = "\x1b[37m",
                [ConsoleThemeStyle.LevelDebug] = "\x1b[37m",
                [ConsoleThemeStyle.LevelInformation] = "\x1b[37m",
                [ConsoleThemeStyle.LevelWarning] = "\x1b[33m", // Yellow
                [ConsoleThemeStyle.LevelError] = "\x1b[31m",    // Red
                [ConsoleThemeStyle.LevelFatal] = "\x1b[1;31m"  // Bright Red
            });

            var pathToLogs = Path.GetDirectoryName(logsFile);

            if (string.IsNullOrEmpty(pathToLogs))
            {

                pathToLogs = string.IsNullOrWhiteSpace(LoggerContext.PathToLogs) ? LoggerContext.RootPathToLogs : LoggerContext.PathToLogs;
                logsFile = Path.Combine(pathToLogs, logsFile);
            }
            lock (lockObject)
            {
                try
                {
                    if (!Directory.Exists(pathToLogs))
                    {
                        Directory.CreateDirectory(pathToLogs);
                    }
                }
                catch (Exception ex)
                {
                    Log.Fatal($"Verify log directory > {ex.Message}", ex);
                }
            }

            // This pipeline repeats the other overload's sinks, templates and limits; a change
            // made in one has to be copied to the other to keep file names and log output
            // consistent.
            var LConfig = new LoggerConfiguration()
                             .MinimumLevel.Debug()
                             .Enrich.With(new ConnectionIdEnricher())
                             .WriteTo
                             .File(path: logsFile, restrictedToMinimumLevel: LogEventLevel.Verbose, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1073741824, shared: true, rollingInterval: RollingInterval.Day, retainedFileCountLimit: daysFileCountLimit, encoding: System.Text.Encoding.UTF8)
                             .WriteTo.Sentry(o =>
                             {
                                 o.MinimumBreadcrumbLevel = LogEventLevel.Fatal;
                                 o.MinimumEventLevel = LogEventLevel.Fatal;
                                 o.Dsn = new Sentry.Dsn(SentryPointLog);
                                 o.AttachStacktrace = true;
                                 o.SendDefaultPii = true;

                             })
                             .Enrich.FromLogContext()
                             .Enrich.WithProperty("ClientInfoBase", new ClientInfoBaseDTO(), destructureObjects: true)
                             .WriteTo
                             .LoggingService(LoggingPointLog);

            if (logsFile.IndexOf("pos_", StringComparison.OrdinalIgnoreCase) >= 0
                 || logsFile.IndexOf("scales_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _ = LConfig.WriteTo.Sink(new CustomConsoleSink("{Timestamp:yyyy-MM-dd HH:mm:ss} | [{Level:u3}] | {ConnectionId}{Message:lj}{NewLine}{Exception}", System.Globalization.CultureInfo.CurrentCulture));
            }

            return LConfig;

        }
        /// <summary>
        /// Prints the target file name to the console and then adds an unshared daily-rolling file
        /// sink that keeps 31 files and uses the same pipe-separated template as the console sink.
        /// </summary>
        private static void SetLogTemplate(this LoggerSinkConfiguration LogConfig, string LogsFile, string Key)
        {
            System.Console.WriteLine($"LogFileName > {LogsFile}");

            LogConfig.File
                          (
                                LogsFile,
                                LogEventLevel.Verbose,
                                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} | [{Level:u3}] | {ConnectionId}{Message:lj}{NewLine}{Exception}",
                                rollingInterval: RollingInterval.Day,
                                shared: false,
                                fileSizeLimitBytes: 1073741824,
                                retainedFileCountLimit: 31

                          );
        }
        /// <summary>
        /// Shared by both loggerConfiguration overloads, so directory creation is serialized across
        /// all callers of this class.
        /// </summary>
        private static readonly object lockObject = new object();


        /// <summary>
        /// HttpContextAccessor reads the current request from async-local storage, so even a fresh
        /// instance sees the request being handled on this flow. A controller route value "Orders"
        /// yields "orders"; no request, no route data, no controller key or a null value all yield
        /// "server".
        /// </summary>
        private static string LogFileSelector()
        {
            var httpContextAccessor = new HttpContextAccessor();
            var httpContext = httpContextAccessor.HttpContext;

            if (httpContext?.GetRouteData()?.Values is RouteValueDictionary routeValues)
            {
                if (routeValues.TryGetValue("controller", out var controller))
                {
                    return controller?.ToString()?.ToLower() ?? "server";
                }
            }

            return "server";
        }
        /// <summary>
        /// filePattern is a wildcard for the top folder only, and a file goes when its local
        /// LastWriteTime is strictly earlier than deleteBeforeDate; for example "*.log" with
        /// DateTime.Now.AddDays(-30) removes logs untouched for 30 days. The list is materialized
        /// with ToArray before any delete, and the first failing delete ends the loop through the
        /// catch, leaving files already removed deleted.
        /// </summary>
        public static void DeleteLogs(string directoryPath, string filePattern, DateTime deleteBeforeDate)
        {
            try
            {
                var directory = new DirectoryInfo(directoryPath);

                if (directory.Exists)
                {
                    var files = directory.GetFiles(filePattern)
                                .Where(file => file.LastWriteTime < deleteBeforeDate)
                                .ToArray();

                    foreach (var file in files)
                    {
                        file.Delete();
                        // Progress goes through Logger.Console rather than Serilog, so each
                        // deletion is reported there.
                        Logger.Console.Log($"Deleted file > {file.Name}", LogType.Info);
                    }
                }
                else
                {
                    Logger.Console.Log($"Directory {directoryPath} not found.", LogType.Info);
                }
            }
            catch (Exception ex)
            {
                Logger.Console.Log($"Exception: {ex.Message}", LogType.Fatal);
            }
        }
        /// <summary>
        /// Runs DeleteLogs on a thread-pool thread so a caller that awaits is not blocked on file
        /// I/O.
        /// </summary>
        public static async Task DeleteLogsAsync(string directoryPath, string filePattern, DateTime deleteBeforeDate)
        {
            try
            {
                await Task.Run(() =>
                {
                    DeleteLogs(directoryPath, filePattern, deleteBeforeDate);
                });
            }
            catch (ArgumentNullException ex)
            {
                Log.Fatal("ArgumentNullException > " + ex.Message);
            }
        }
        /// <summary>
        /// Fire-and-forget: returns at once, the caller cannot await completion, and any exception
        /// escaping the deletion is only logged at fatal level.
        /// </summary>
        public static void StartDeleteLogs(string directoryPath, string filePattern, DateTime deleteBeforeDate)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await DeleteLogsAsync(directoryPath, filePattern, deleteBeforeDate);
                }
                catch (Exception ex)
                {
                    Log.Fatal("Exception > " + ex.Message);
                }
            });
        }
    }
}
