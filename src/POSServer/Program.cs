/*
 * Starts the POS server. Main reads the command-line settings, sets the log root and language,
 * then Initialize builds the logger, loads server.json, the terminal config and the scales config,
 * and opens the data storage. When run elevated with a driver request, it installs protocol
 * libraries and/or a terminal driver and exits. Otherwise it logs client and device analytics and
 * hosts the ASP.NET Core web host with Startup on the configured port, either in the console or as
 * a service. The static fields are process-wide state read elsewhere (driver cache, device and
 * scale configs, storage, socket clients); StartAsync reruns Initialize before building and
 * starting the host, and StopAsync stops and disposes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using CommonClasses;

using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;

using Newtonsoft.Json;

using POSServer.DataStorage;

using Serilog;
using CommonClasses.Consts;
using POSServer.Interface;
using POSServer.POSTerminals;
using WebSocketSharp.Server;
using CommonClasses.Logger;
using CommonClasses.Devices;
using POSServer.AnaliticServices;
using CommonClasses.Drivers;
using POSServer.ScalesServer.Interfaces;
using POSServer.ScalesServer.Configs;
using CommonClasses.SwaggerSchemas.Devices.POS;
using POSServer.POSTerminals.POSProtocolAdditional;

namespace POSServer
{
    public class Program
    {
        /// <summary>
        /// Left empty here; StartAsync builds the web host with it.
        /// </summary>
        static string[] _args = Array.Empty<string>();

        internal static IWebHost webHost;
        internal static ProgramSettings settings;
        static ServerConfig serverConfig;
        static string batPath = String.Empty;

        /// <summary>
        /// Driver cache keyed by device id, filled and read by POSManager.InitializeManager so all
        /// managers for one terminal share a driver.
        /// </summary>
        internal static Dictionary<string, POSInterfaceBase> deviceObject = new Dictionary<string, POSInterfaceBase>();
        internal static LogginService logginService;

        static readonly Dictionary<DeviceCategory, DevicesConfig> posDevicesConfig = new Dictionary<DeviceCategory, DevicesConfig>();
        internal static DeviceConfig deviceConfig;

        static readonly Dictionary<DeviceCategory, ScaleDevicesConfig> scaleDevicesConfig = new Dictionary<DeviceCategory, ScaleDevicesConfig>();
        internal static ConcurrentDictionary<string, ScaleInterfaceBase> ScaleDevicesManager = new ConcurrentDictionary<string, ScaleInterfaceBase>();

        internal static WebSocketServer socketServer;
        internal static SocketDeviceClients socketDeviceClients = new SocketDeviceClients();

        internal static Dictionary<string, Device> devices = new Dictionary<string, Device>();
        internal static ConcurrentDictionary<string, string> commandResults = new ConcurrentDictionary<string, string>();

        internal static DataStorage.DataStorage storage;

        public Program() { }
        /// <summary>
        /// Requires settings to exist already, since the config folder path is read from it.
        /// </summary>
        public Program(string[] cmdParams)
        {
            serverConfig = new ServerConfig(Path.Combine((string)settings.Consts[TypeConst.pathConfig], "server.json"));
        }

        internal ServerConfig _serverConfig { get => serverConfig; private set => serverConfig = value; }
        internal bool isRunning { get; private set; }

        /// <summary>
        /// Gives null while settings has not been created.
        /// </summary>
        internal static string applicationPath => (string)settings?.Consts[TypeConst.pathApp];

		internal static ServerConfig POSConfig => serverConfig;
        internal static Dictionary<DeviceCategory, DevicesConfig> POSDevicesConfig => posDevicesConfig;
        internal static Dictionary<DeviceCategory, ScaleDevicesConfig> ScalesDevicesConfig => scaleDevicesConfig;

        private static void Initialize()
        {
            string pathLogs = (string)settings.Consts[TypeConst.pathLogs];
            string linkSendSentry = "https://<sentry-public-key>@sentry.example/17";
            string linkSendLogs = "https://logging-service.example";

            // A first logger with a fixed 31-day retention covers the config load, because the
            // real retention is only known once server.json has been read. A logger left by an
            // earlier run (the service start path) is flushed and closed first.
            Log.CloseAndFlush();
            Log.Logger = CommonClasses.Logs.loggerConfiguration("pos_.log", 31, linkSendSentry, linkSendLogs).CreateLogger();

            string pathConfig = (string)settings.Consts[TypeConst.pathConfig];
            serverConfig = new ServerConfig(Path.Combine(pathConfig, "server.json"));
            // The bootstrap logger is closed before the one using the configured retention
            // replaces it.
            Log.CloseAndFlush();

            Log.Logger = CommonClasses.Logs.loggerConfiguration("pos_.log", (int)serverConfig.limitDaysLogs, linkSendSentry, linkSendLogs).CreateLogger();

			// Hands the log folder, a pos_*_*.log pattern and a cut-off date to StartDeleteLogs;
			// the cut-off is today's midnight minus limitDaysLogs, for example 31 days back when
			// the limit is 31.
			CommonClasses.Logs.StartDeleteLogs((string)settings.Consts[TypeConst.pathLogs], "pos_*_*.log", DateTime.Now.Date.AddDays(-(int)serverConfig.limitDaysLogs));

			string pathPOSConfig = Path.Combine(pathConfig, "config.json");
            // A missing config.json gives an empty configuration whose fileConfig is set to that
            // path.
            if (File.Exists(pathPOSConfig))
            {
                deviceConfig = new DeviceConfig(pathPOSConfig);
            }
            else
            {
                deviceConfig = new DeviceConfig();
                deviceConfig.fileConfig = pathPOSConfig;
            }

            // Storage that POSManager uses for results and transactions, opened at the configured
            // database path.
            storage = new DataStorage.DataStorage((string)settings.Consts[TypeConst.pathDB]);

            string pathScaleConfig = Path.Combine(pathConfig, "scales.cfg");
            // With no scales.cfg, a default configuration is written to disk first, so the file
            // exists on later starts. A second run (the service start path) replaces the entry.
            if (File.Exists(pathScaleConfig))
                scaleDevicesConfig[DeviceCategory.Scale] = new ScaleDevicesConfig(pathScaleConfig);
            else
            {
                ScaleDevicesConfig _scaleDevicesConfig = new ScaleDevicesConfig();
                _scaleDevicesConfig.SaveConfig(pathScaleConfig);
                scaleDevicesConfig[DeviceCategory.Scale] = _scaleDevicesConfig;
            }
        }

        /// <summary>
        /// Builds protocol information for every ProtocolType except none and reports whether any
        /// entry uses a driver that is not installed; only Main's non-elevated branch calls it.
        /// </summary>
        private static bool NeedRegisterProtocolLibrary()
        {
            var listInfo = new List<POSProtocolSchema>();
            foreach (ProtocolType p_type in Enum.GetValues(typeof(ProtocolType)))
            {
                // ProtocolType.none has no protocol information and is skipped.
                if (p_type != ProtocolType.none)
                {
                    listInfo.Add(Terminals.GetProtocolInformation(p_type, DeviceType.none));
                }
            }

            // With no protocol entries there is nothing to install.
            if (listInfo.Count == 0) return false;

            listInfo.VerifyDriverProtocolInstalled();
            // Null entries are skipped; true means at least one protocol uses a driver that is not
            // yet installed.
            return listInfo.Where(x => x != null && x.DriverProtocol.DriverUsed && !x.DriverProtocol.DriverInstalled).ToList().Count != 0;
        }

        private static void RegisterProtocolLibrary()
        {
            var listInfo = new List<POSProtocolSchema>();
            foreach (ProtocolType p_type in Enum.GetValues(typeof(ProtocolType)))
            {
                if (p_type != ProtocolType.none)
                {
                    listInfo.Add(Terminals.GetProtocolInformation(p_type, DeviceType.none));
                }
            }

            if (listInfo.Count == 0) return;

            // Installs only protocols whose driver is used and not yet installed, recording each
            // outcome in DriverInstalled.
            foreach (var protocol in listInfo.VerifyDriverProtocolInstalled().Where(x => x != null && x.DriverProtocol.DriverUsed && !x.DriverProtocol.DriverInstalled))
            {
                protocol.DriverProtocol.DriverInstalled = DriverProtocolInstall(protocol.Protocol);
            }
        }

        /// <summary>
        /// Only the two Ingenico BPOS variants and SSI ECR run a driver install; every other
        /// protocol, including unknown ones via default, counts as installed. An exception is
        /// logged and gives false.
        /// </summary>
        private static bool DriverProtocolInstall(ProtocolType protocolType)
        {
            Log.Information($"Call {nameof(DriverProtocolInstall)}({protocolType})");

            try
            {
                switch (protocolType)
                {
                    case ProtocolType.BPOS1_NO_CONFIRM:
                    case ProtocolType.IngenicoBPOS:
                        return new IngenicoBPOS().DriverProtocolInstall().Success;
                    case ProtocolType.SSIECR:
                        return new POSTerminals.SSI.ECR.ECR98().DriverProtocolInstall().Success;
                    case ProtocolType.PrivatJSON:
                    case ProtocolType.SSIJson:
                    case ProtocolType.VerifonePrintec:
                    case ProtocolType.GPE:
                    case ProtocolType.QRPay:
                    case ProtocolType.KKM_2_0:
                    case ProtocolType.Asap_PEC:
                    default:
                        return true;
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex.Message ?? "", ex);
                return false;
            }
        }

        private static bool InstallTerminalDriver(string VID_PID)
        {
            Log.Information($"Install driver of {VID_PID}");
            // Expects exactly two parts separated by '&': "1234&5678" gives "1234" and "5678" for
            // the download call, while any other count returns false without downloading.
            string[] drivers_ID = VID_PID.Split('&');
            if (drivers_ID.Length != 2) return false;
            // .Result blocks until the asynchronous download and install finishes.
            return CommonClasses.Drivers.POSTerminals.DownloadAndInstallDeviceDriver(drivers_ID[0], drivers_ID[1], settings.Consts[TypeConst.architecture].ToString()).Result;
        }

        public static void Main(string[] args)
        {
            // Unobserved task exceptions are written to the console log and marked observed.
            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                CommonClasses.Logger.Console.Log($"Unobserved task exception caught: {e.Exception?.ToString()}", LogType.Fatal);
                e.SetObserved();
            };

            try
            {
                // A failure to set the console encoding is logged and startup continues.
                System.Console.OutputEncoding = Encoding.UTF8;
            }
            catch (Exception ex)
            {
                CommonClasses.Logger.Console.Log($"{ex.Message ?? ""}", LogType.Fatal);
            }

            // Settings must exist before the logger context and Initialize, which read paths from
            // it.
            settings = new ProgramSettings(args);

            CommonClasses.Logger.LoggerContext.RootPathToLogs = settings.Consts[TypeConst.pathLogs].ToString();
            CommonClasses.Logger.LoggerContext.DefaultLogFileName = "pos";

            // A missing or blank language falls back to "ua" before ExceptionExtension takes it.
            if (settings.Consts[TypeConst.appLang] == null || string.IsNullOrWhiteSpace(settings.Consts[TypeConst.appLang].ToString()))
            {
                settings.Consts[TypeConst.appLang] = "ua";
            }
            ExceptionExtension.LanguageCode = settings.Consts[TypeConst.appLang].ToString();

            Initialize();

            foreach (var val in settings.Consts)
            {
                Log.Information($"{val.Key} = {val.Value}");
            }

            // | binds tighter than &&, so this reads admin && (terminal driver given | protocol
            // flag): an elevated run with either request takes this branch, while an elevated run
            // with neither starts the server.
            if (ControlStartUp.IsAdministratorRun() && !String.IsNullOrWhiteSpace(settings.Consts[TypeConst.installPOSTerminalDriver].ToString()) | ((bool)settings.Consts[TypeConst.installProtocolDriver]))
            {
                Log.Information("Run with administrator rights");
                if (((bool)settings.Consts[TypeConst.installProtocolDriver]))
                    RegisterProtocolLibrary();
                if (!String.IsNullOrWhiteSpace(settings.Consts[TypeConst.installPOSTerminalDriver].ToString()))
                    InstallTerminalDriver(settings.Consts[TypeConst.installPOSTerminalDriver].ToString());

                Log.Information("Stop with administrator rights");
                // The elevated instance only installs drivers and exits with code 0, without
                // starting the web host.
                Environment.Exit(0);
            }
            else
            {
                var argstr = String.IsNullOrWhiteSpace(settings.Consts[TypeConst.installPOSTerminalDriver].ToString()) ? "" : $"--loaddriver {settings.Consts[TypeConst.installPOSTerminalDriver]}";
                if (NeedRegisterProtocolLibrary())
                    argstr += String.IsNullOrWhiteSpace(argstr) ? "--protocol" : " --protocol";
            }

            // The client id tags the logger, then an app-start event and a client_info record with
            // the terminal count are logged; a config with zero terminals is reported as a first
            // run.
            SerilogLoggingService.SetClientID(Log.Logger, serverConfig.client);
            Log.Information("{EventType}", AnalyticEvents.App_start);
            LoggingAnaliticsDTO ClientData = new LoggingAnaliticsDTO(serverConfig.client);
            ClientData.event_name = "client_info";
            ClientData.client_info = new ClientInfoDTO
            {
                app_is_first_run = deviceConfig.Count == 0,
                app_terminals = deviceConfig.Count,
            };

            List<DeviceDTOExtended> deviceDTOs = new List<DeviceDTOExtended>();
            foreach (var device in deviceConfig.POSTerminalsInfo(null))
            {
                deviceDTOs.Add(AnaliticDeviceDTO.GetTerminalInfo(device));
            }
            // Device details are attached and logged separately only when at least one terminal
            // exists.
            if (deviceDTOs.Count > 0)
            {
                ClientData.devices = deviceDTOs.ToArray();
                Log.Information("\"{EventType}\" : {EventData}", AnalyticEvents.Devices, JsonConvert.SerializeObject(ClientData.devices));
            }
            Log.Information("\"{EventType}\" : {EventData}", AnalyticEvents.Client_info, JsonConvert.SerializeObject(ClientData));

            if (args.Length > 0)
                Log.Information(args[0]);
            // Console mode unless the args contain "service" and no debugger is attached;
            // "service" under a debugger still runs in the console.
            if (Debugger.IsAttached || !args.Contains("service"))
            {
                Log.Information("Start POS server as console application");
                try
                {
                    webHost = WebHost.CreateDefaultBuilder()
                        .UseContentRoot(Directory.GetCurrentDirectory())
                        .UseStartup<Startup>()
                        .UseUrls($"http://*:{serverConfig.port}")
                        .Build();
                    // Run blocks until the host shuts down, so the stop event below is logged only
                    // afterwards.
                    webHost.Run();
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, ex.Message);
                }
            }
            else
            {
                Log.Information("Start POS server as service");
                try
                {
                    // The service path passes the args to the builder and uses the application
                    // path as content root instead of the current directory.
                    webHost = WebHost.CreateDefaultBuilder(args)
                        .UseContentRoot(applicationPath)
                        .UseStartup<Startup>()
                        .UseUrls($"http://*:{serverConfig.port}")
                        .Build();
                    webHost.RunAsCustomService();
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, ex.Message);
                }
            }
            Log.Information("{EventType}", AnalyticEvents.App_stop);
            Thread.Sleep(5000);
        }

        private static void batFile_DataReceived(object sender, DataReceivedEventArgs e)
        {
            Log.Information("Data received > " + e.Data);
        }

        private static void batFile_Error(object sender, DataReceivedEventArgs e)
        {
            Log.Error("Error > " + e.Data);
        }

        /// <summary>
        /// Deletes the script file at batPath once its process exits.
        /// </summary>
        private static void batFile_Exited(object sender, EventArgs e)
        {
            Log.Information("Initialization script is stop");
            File.Delete(batPath);
        }

        private static void CloseApplication(object sender, EventArgs e)
        {
            Log.Information("POS server is close");
            Environment.Exit(0);
        }

        internal Task StartAsync(CancellationToken token)
        {
            // Reruns the full Initialize, reloading logger, configs and storage, before building
            // the host with the current directory as content root.
            Initialize();
            var urlStart = $"http://*:{serverConfig.port}";
            Log.Information("POS server is starting on " + urlStart + " ...");
            webHost = WebHost.CreateDefaultBuilder(_args)
                .UseContentRoot(Directory.GetCurrentDirectory())
                .UseStartup<Startup>()
                .UseUrls(urlStart)
                .Build();
            // Set before the start task completes, so isRunning is already true while the host is
            // still starting.
            isRunning = true;
            return webHost.StartAsync(token);
        }

        internal async Task StopAsync(CancellationToken token)
        {
            // The host is disposed when the block ends, whether the stop completes or throws; if
            // StopAsync throws, isRunning stays true.
            using (webHost)
            {
                Log.Information("POS server is stoping ...");
                await webHost.StopAsync(token);
                isRunning = false;
            }
        }
    }
}
