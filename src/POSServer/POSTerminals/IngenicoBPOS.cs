/*
 * Wraps a payment terminal driver behind a dynamic object. On Windows it activates the registered
 * COM type `ECRCommX.BPOS1Lib`, and on Unix or macOS it wraps a native `libcBPOSLib.so` client.
 * The device constructor fills `config` from TCP, Windows serial or Linux serial properties, then
 * `CreateObject` loads the driver for the platform, turns on driver logging to a daily file and
 * starts cleanup of old log files. A driver load failure is stored in `lastValidationError` and
 * rethrown by the constructors as a plain `Exception`. `WaitResponse` and `HookLastStatMsgCode`
 * poll the driver's `LastResult` until it leaves state 2 or a time limit passes.
 */
using System;
using System.IO;
using Serilog;
using CommonClasses;
using CommonClasses.Response;
using System.Threading;
using CommonClasses.Devices.Transport.ConnectProperties.POS;

namespace POSServer.POSTerminals
{
    partial class IngenicoBPOS : POSInterfaceBase
    {
        public override string LogFileName { get { return "bpos"; } }

        /// <summary>
        /// The string keeps literal double quote characters around the path.
        /// </summary>
        string InstallDriverPath = $@"""{POSServer.Program.applicationPath}\ECRcommX.dll""";

        int TimeOut = 90;

        CommonClasses.OSFamily OS;

        /// <summary>
        /// Either the COM object or a `CBPOSClient`, so members are bound at run time. A member
        /// that the loaded driver lacks fails only when it is called, and any call while this is
        /// null throws.
        /// </summary>
        dynamic POSTerminal;

        public bool connected { get; set; }
        public ValidationError lastValidationError = new ValidationError();

        internal string id { get; set; } = String.Empty;

        Config config = new Config();

        bool isEthConnected;
        bool isConfirmDisabled;
        string lang = "ua";
        bool isPrivatBank;
        string PathToLogs = null;

        bool breakCurrentCommand { get; set; }

        /// <summary>
        /// Only detects the platform and never creates the driver, so `POSTerminal` stays null
        /// after this constructor.
        /// </summary>
        public IngenicoBPOS()
        {
            Serilog.Log.Information("Get type platform");
            var osInfo = Environment.OSVersion;
            switch (osInfo.Platform)
            {
                case PlatformID.Win32Windows:
                case PlatformID.Win32S:
                case PlatformID.Win32NT:
                    OS = OSFamily.win_x86;
                    break;
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    OS = OSFamily.linux_x86_64;
                    break;
                // Unknown platforms fall back to `win_x86` and only log; construction still
                // succeeds.
                default:
                    OS = OSFamily.win_x86;
                    Log.Fatal("Unsupport OS > " + osInfo.Platform);
                    break;
            }
        }

        /// <summary>
        /// Uses port 3000 and otherwise the default `Config`, then loads the driver at once. On
        /// failure the exception carries the message that `CreateObject` recorded.
        /// </summary>
        public IngenicoBPOS(string pathToLogs)
        {
            config.portIP = 3000;
            PathToLogs = pathToLogs;
            if (!CreateObject())
            {
                throw new Exception(lastValidationError.ErrorMessage);
            }
        }

        public IngenicoBPOS(DeviceDTO deviceConfig, string pathToLogs = null)
        {
            PathToLogs = pathToLogs;
            id = deviceConfig.id;
            // True for BPOS1_NO_CONFIRM: Purchase and Refund send Confirm only while it is false.
            isConfirmDisabled = deviceConfig.protocol == CommonClasses.ProtocolType.BPOS1_NO_CONFIRM;
            isPrivatBank = deviceConfig.type == DeviceType.privatbank;

            // Property types not matched here leave `config` at its defaults, but the driver is
            // still created.
            switch (deviceConfig.properties)
            {

                case TCPConnectPropertiesPOS tcpProperties:
                    config.mode = "commopentcp";
                    config.ip = tcpProperties.Host;
                    config.portIP = tcpProperties.Port;
                    break;
                case RS232ConnectPropertiesPOS rs232Properties:
                    // A port of 0 selects auto detection. For example, port 5 gives mode
                    // `commopen` with `serialPort` 5.
                    config.mode = rs232Properties.Port == 0 ? "commopenauto" : "commopen";
                    config.serialPort = rs232Properties.Port;
                    // A baudrate of zero or less keeps the default from `Config`.
                    if (rs232Properties.Baudrate > 0)
                    {
                        config.baudrate = rs232Properties.Baudrate;
                    }

                    break;
                case LinuxRS232ConnectPropertiesPOS linuxRS232Properties:
                    // A Linux port is a device name string, so a null, empty or whitespace name
                    // selects auto detection.
                    config.mode = String.IsNullOrWhiteSpace(linuxRS232Properties.Port) ? "commopenauto" : "commopen";
                    config.serialPort = linuxRS232Properties.Port;
                    if (linuxRS232Properties.Baudrate > 0)
                    {
                        config.baudrate = linuxRS232Properties.Baudrate;
                    }

                    break;
            }

            if (!CreateObject())
            {
                throw new Exception(lastValidationError.ErrorMessage);
            }

        }

        /// <summary>
        /// Only drops the reference; nothing here releases the COM object explicitly.
        /// </summary>
        ~IngenicoBPOS()
        {
            if (POSTerminal != null)
            {
                POSTerminal = null;
            }
        }

        private bool CreateObject()
        {
            bool result = false;
            // Without a log path, logs go to a `logs` folder under the application path.
            if (String.IsNullOrWhiteSpace(PathToLogs))
            {
                PathToLogs = Path.Combine(POSServer.Program.applicationPath, "logs");
            }

            try
            {
                Serilog.Log.Information("Get type platform");
                var osInfo = Environment.OSVersion;
                switch (osInfo.Platform)
                {
                    case PlatformID.Win32Windows:
                    case PlatformID.Win32S:
                    case PlatformID.Win32NT:
                        OS = OSFamily.win_x86;
                        result = CreateObjectWindows();
                        break;
                    case PlatformID.Unix:
                    case PlatformID.MacOSX:
                        OS = OSFamily.linux_x86_64;
                        result = CreateObjectLinux();
                        break;
                    default:
                        OS = OSFamily.win_x86;
                        result = CreateObjectWindows();
                        Log.Fatal("Unsupport OS > " + osInfo.Platform);
                        break;
                }

                if (result)
                {
                    // These calls run only after a driver object exists. The log file is named
                    // `ingenico_` plus the current date as `yyyyMMdd`, so a new file starts each
                    // day.
                    POSTerminal.SetErrorLang((byte)1);
                    POSTerminal.useLogging((byte)1, Path.Combine(PathToLogs, "ingenico_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
                    // The cutoff is today's date minus `limitDaysLogs` days. For example, 30 gives
                    // the date thirty days back, and the pattern limits the cleanup to
                    // `ingenico_*.log` files.
                    Logs.StartDeleteLogs(PathToLogs, "ingenico_*.log", DateTime.Now.Date.AddDays(-POSServer.Program.POSConfig.limitDaysLogs));

                }

            }
            catch (Exception err)
            {
                // Exceptions keep only their message and leave `ErrorType` untouched.
                lastValidationError.ErrorMessage = err.Message;
                Log.Fatal("Fatal: " + err.Message);
            }
            return result;
        }

        private bool CreateObjectWindows()
        {
            Log.Information("Load protocol driver for Windows ...");
            Type type;

            // `GetTypeFromProgID` returns null when the ProgID is not registered, which is
            // reported as a `driver` error instead of an exception.
            type = Type.GetTypeFromProgID("ECRCommX.BPOS1Lib");
            if (type == null)
            {
                lastValidationError.ErrorMessage = "Driver ECRCommX.BPOS1Lib not installed.";
                lastValidationError.ErrorType = "driver";

                return false;
            }
            try
            {
                // Activation can still fail when the type is registered, and that case is also
                // reported as a `driver` error.
                POSTerminal = Activator.CreateInstance(type);

            }
            catch (Exception err)
            {
                Log.Error(err.Message);
                err.ToString();

                lastValidationError.ErrorMessage = err.Message;
                lastValidationError.ErrorType = "driver";

                return false;
            }
            return true;
        }

        private bool CreateObjectLinux()
        {
            Log.Information("Load protocol driver for Linux ...");

            string pathDriver = "libcBPOSLib.so";

            POSTerminal = new POSTerminals.Ingenico_linux.CBPOSClient(pathDriver);

            // Success is judged only by `initializeStatus` being 0.
            return POSTerminal.initializeStatus == 0;
        }

        /// <summary>
        /// Spins without sleeping and returns true as soon as the driver is busy (`LastResult` 2)
        /// while showing the given status message code. With `waitSec` 0 the first pass checks once
        /// and then stops, because any elapsed time is at least 0.
        /// </summary>
        public bool HookLastStatMsgCode(uint LastStatMsgCode, uint waitSec = 0)
        {
            bool wait = true;
            bool result = false;
            DateTime begin = DateTime.Now;

            while (wait)
            {
                if (POSTerminal.LastResult == 2 && LastStatMsgCode == POSTerminal.LastStatMsgCode)
                {
                    result = true;
                    wait = false;
                }
                if (wait)
                {
                    if ((DateTime.Now - begin).TotalSeconds >= waitSec)
                    {
                        wait = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Polls every 500 ms while `LastResult` is 2, meaning a command is still running. Any
        /// other result ends the wait, and only 0 counts as success.
        /// </summary>
        public bool WaitResponse(int waitSec = 0)
        {
            Log.Information($"WaitResponse({waitSec})");
            bool wait = true;
            bool result = false;
            int code;
            int lastCode = 0;
            int statusCode = 0;

            DateTime begin = DateTime.Now;

            while (wait)
            {
                code = POSTerminal.LastResult;
                if (code == 2)
                { // 2 - ресурс пуст и команда выполняется - необходимо ждать
                    // The status code is read only while busy, so it feeds the final log line.
                    statusCode = POSTerminal.LastStatMsgCode;
                    if (statusCode != 0 && statusCode != lastCode)
                    {
                        lastCode = statusCode;

                    }
                    Thread.Sleep(500);
                }
                else
                {
                    // A result other than 0 or 2 ends the loop at once with false.
                    result = code == 0;

                    wait = false;
                    Log.Information($"result={result}, LastResult={code}, LastStatMsgCode={statusCode}, LastStatMsgDescription={POSTerminal.LastStatMsgDescription}");
                }

                if (wait)
                {
                    // Elapsed time includes the sleeps. With `waitSec` 90 a busy command is polled
                    // about 180 times before returning false. With `waitSec` 0 one busy reading
                    // returns false after a single 500 ms sleep.
                    if ((DateTime.Now - begin).TotalSeconds >= waitSec)
                    {
                        result = false;
                        wait = false;
                        Log.Information($"result={result}, Timeout");
                    }
                }
            }
            Log.Information($"Wait response return {result}");
            return result;
        }




    }
}
