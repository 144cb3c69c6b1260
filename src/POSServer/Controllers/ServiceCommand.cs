/*
 * Carries out the POS server's commands: listing setup options and error codes, managing driver
 * protocols, searching for, registering and deleting terminals, and running payment and batch
 * operations. Device commands go through Run, which builds a POSManager, takes the terminal's lock
 * and disposes the manager afterwards. Operations that produce a terminal reply pass it through
 * Saved, so it becomes the device's stored last result. Failures come back as an ErrorResponse
 * with HTTP code 400, or a validation error with 422, and the texts are in the language held by
 * Language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonClasses;
using CommonClasses.Devices.Search;
using CommonClasses.Devices.Transport;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.SwaggerSchemas.Devices.POS;
using CommonClasses.SwaggerSchemas.MappingDeviceInfoCreate;
using CommonClasses.TerminalsData;
using Newtonsoft.Json;
using POSServer.AnaliticServices;
using POSServer.Interface;
using POSServer.POSTerminals;
using POSServer.POSTerminals.POSProtocolAdditional;
using POSServer.POSTerminals.SSI.ECR;
using Serilog;

namespace POSServer.Controllers
{
    /// <summary>
    /// The POS jobs behind the controller and the WebSocket handler. Device work runs through a
    /// POSManager that holds the terminal's lock; every failure comes back as a Result.
    /// </summary>
    internal static class ServiceCommand
    {
        /// <summary>
        /// Мова відповіді
        /// </summary>
        public static string Language { get; set; } = "ua";

        /// <summary>
        /// Builds a Result&lt;ErrorResponse&gt; whose ErrorCode is the HTTP status 400, while the
        /// ErrorResponse carries the terminal status code. Example: DeviceIdNotFound with message
        /// "pos1" gives that status's description followed by " &gt; pos1".
        /// </summary>
        private static Result Fail(TerminalStatuses status, string message = null) => Result.Fail(new ErrorResponse
        {
            success = false,
            code = status.Code(),
            description = status.Description(Language) + (string.IsNullOrWhiteSpace(message) ? "" : " > " + message),
            error = status.DescriptionAdditional(Language)
        }, 400);

        /// <summary>
        /// The code and texts come from ExceptionExtension.AdditionalData, so a
        /// ServiceCommandsExceptions thrown by a driver keeps its own code instead of being
        /// remapped.
        /// </summary>
        private static Result Fail(Exception ex)
        {
            var data = ex.AdditionalData();
            return Result.Fail(new ErrorResponse { success = false, code = data.ErrorCode, description = data.ErrorMessage, error = data.ErrorDescription }, 400);
        }

        /// <summary>
        /// The 422 result carries an HTTPValidationError with a single entry whose ErrorType is
        /// "POS terminal".
        /// </summary>
        private static Result ValidationFail(string message) => Result.Fail(new CommonClasses.Response.HTTPValidationError
        {
            Detail = new[] { new CommonClasses.Response.ValidationError { ErrorMessage = message, ErrorType = "POS terminal" } }
        }, 422);

        /// <summary>
        /// Runs a command on a locked terminal; a terminal held by another command answers
        /// DeviceBusy, and a failure to build the manager or to run the command is the result.
        /// </summary>
        private static Result Run(Func<POSManager> createManager, string idOperation, Func<POSManager, Result> command)
        {
            // The manager is built inside the try, so an exception from its construction also
            // becomes a result. The using disposes the manager whether the command returns, the
            // lock is refused or an exception is thrown.
            try
            {
                using (var manager = createManager())
                {
                    // idOperation is the payment's operation id for Purchase and Cancel and null
                    // for the other commands; when the lock is refused, no command runs.
                    if (!manager.LockDevice(idOperation))
                        return Fail(TerminalStatuses.DeviceBusy);
                    return command(manager);
                }
            }
            catch (Exception ex)
            {
                return Fail(ex);
            }
        }

        private static Result Run(string device_id, string idOperation, Func<POSManager, Result> command) =>
            Run(() => new POSManager(device_id), idOperation, command);

        /// <summary>
        /// Stores a terminal reply as the device's last result and returns it.
        /// </summary>
        private static Result Saved(POSManager manager, BaseResponseDTO response)
        {
            // The reply is handed to SaveResult first. What comes back is the interface's
            // lastOperationResult after that call, or ValueIsNullOrEmpty when it is null.
            manager.SaveResult(response);
            return manager.POSInterface.lastOperationResult ?? Fail(TerminalStatuses.ValueIsNullOrEmpty);
        }

        #region Support
        public static Result GetSetupMap()
        {
            try
            {
                var map = new MappingDeviceInfoCreate();
                // Adds one entry per card bank type, each listing its device models with their
                // protocols after VerifyDriverProtocolInstalled has checked them.
                foreach (var bank in Terminals.GetDeviceTypes(PaymentMode.Card))
                {
                    map.BankDevicesInfo.Add(new BankDevicesInfo
                    {
                        Value = bank.ToString(),
                        Description = Terminals.GetDescription(bank),
                        MappingDevices = Terminals.GetBankDevices(bank).Select(device => new MappingDeviceInfo
                        {
                            Value = device.Value.ToString(),
                            Description = device.Description,
                            Protocols = Terminals.GetProtocolType(bank, device.Value).VerifyDriverProtocolInstalled()
                        }).ToList()
                    });
                }
                return Result.Ok(map);
            }
            catch (Exception ex)
            {
                return Fail(ex);
            }
        }

        public static Result GetErrorsList()
        {
            // Enum.GetValues lists every name, so names sharing a value would repeat; Distinct
            // keeps each code once.
            return Result.Ok(Enum.GetValues(typeof(TerminalStatuses)).Cast<TerminalStatuses>().Distinct()
                .Select(status => new ExceptionAdditionalData
                {
                    ErrorCode = status.Code(),
                    ErrorMessage = status.Description(Language),
                    ErrorDescription = status.DescriptionAdditional(Language)
                }).ToArray());
        }

        public static Result DriverProtocolInformation(ProtocolType protocol)
        {
            try
            {
                switch (protocol)
                {
                    case ProtocolType.IngenicoBPOS:
                    case ProtocolType.BPOS1_NO_CONFIRM:
                        // The driver object this machine has, as the setup map checks it.
                        var bpos = new IngenicoBPOS();
                        bpos.IsDriverInstalled();
                        return bpos.DriverProtocolInformation();
                    case ProtocolType.SSIECR:
                        return new ECR98().DriverProtocolInformation();
                }
                // Other protocols are looked up with DeviceType.none. When no schema is found, the
                // protocol is reported as not supported, with its name added to the text.
                var schema = protocol.GetProtocolInformation(DeviceType.none);
                if (schema == null)
                    return Fail(TerminalStatuses.ProtocolIsNotSupported, protocol.ToString());
                return Result.Ok(schema.VerifyDriverProtocolInstalled().DriverProtocol);
            }
            catch (Exception ex)
            {
                return Fail(ex);
            }
        }

        public static Result DriverProtocolInstall(ProtocolType protocol)
        {
            try
            {
                var schema = protocol.GetProtocolInformation(DeviceType.none);
                if (schema == null)
                    return Fail(TerminalStatuses.ProtocolIsNotSupported, protocol.ToString());
                // The schema's install Result is returned as is.
                return POSProtocolSchemaExtensions.DriverProtocolInstall(schema);
            }
            catch (Exception ex)
            {
                return Fail(ex);
            }
        }
        #endregion

        #region Devices
        public static Result GetDevices(string CodeRegistration = null)
        {
            // A null CodeRegistration is passed on unchanged to POSTerminalsInfo.
            return Result.Ok(Program.deviceConfig.POSTerminalsInfo(CodeRegistration));
        }

        /// <summary>
        /// Finds terminals: on the serial ports of this machine (rs232) or among the terminals
        /// connected to the socket server (tcp).
        /// </summary>
        public static Result SearchTerminals(Dictionary<string, object> requestQuery)
        {
            try
            {
                // A query value is used only when the stored object already has the exact expected
                // type; anything else falls back to the default. Example: "Port" stored as the
                // string "3" gives port 0, so every tracked port is probed.
                var protocol = requestQuery.TryGetValue("Protocol", out var p) && p is ProtocolType pt ? pt : ProtocolType.none;
                var bank = requestQuery.TryGetValue("Bank", out var b) && b is DeviceType bt ? bt : DeviceType.none;
                var model = requestQuery.TryGetValue("DeviceModel", out var m) && m is DeviceModel mt ? mt : DeviceModel.none;
                var typeConnect = requestQuery.TryGetValue("TypeConnect", out var t) && t is TransportTypes tt ? tt : TransportTypes.rs232;
                var port = requestQuery.TryGetValue("Port", out var po) && po is int pi ? pi : 0;
                var baudrate = requestQuery.TryGetValue("Baudrate", out var ba) && ba is int bi ? bi : 0;

                var result = new POSDeviceSearchResultSchema();
                switch (typeConnect)
                {
                    case TransportTypes.rs232:
                        // With no baudrate, the protocol's default for this bank is used, or
                        // 115200 when there is no protocol information or no default.
                        if (baudrate <= 0)
                            baudrate = (int)(protocol.GetProtocolInformation(bank)?.DefaultBaudrate ?? 115200);
                        // A given port is probed on its own; otherwise the ports come from
                        // USBDeviceTracker.
                        var ports = port > 0 ? new List<DeviceDataUSB> { new DeviceDataUSB { Port = $"COM{port}" } } : new USBDeviceTracker().StartTracking(90);
                        foreach (var usb in ports)
                        {
                            // Example: "COM7" parses to 7 and is probed at the chosen baudrate. A
                            // name that does not parse is not probed and is listed as a plain
                            // device.
                            var device = uint.TryParse(usb.Port.Replace("COM", ""), out var number) ? new DeviceDTO
                            {
                                id = "",
                                name = $"{protocol} ({usb.Port})",
                                type = bank,
                                model = model,
                                protocol = protocol,
                                properties = new RS232ConnectPropertiesPOS { Port = number, Baudrate = (uint)baudrate }
                            } : null;
                            // Ports whose device does not answer go into DevicesUSB, so each
                            // scanned port ends up in one of the two lists.
                            var found = device == null ? null : Probe(device);
                            if (found != null)
                            {
                                found.DeviceUSB = usb;
                                result.POSTerminals.Add(found);
                            }
                            else
                                result.DevicesUSB.Add(usb);
                        }
                        break;
                    case TransportTypes.tcp:
                        // The socket server's device list is read under its objDevice lock.
                        // Protocol none lists every connected terminal, and these terminals are
                        // not probed.
                        lock (Program.socketDeviceClients.objDevice)
                        {
                            foreach (var socketDevice in Program.socketDeviceClients.SocketDevices.Where(d => protocol == ProtocolType.none || d.ProtocolType == protocol))
                            {
                                result.POSTerminals.Add(new POSTerminalSchema
                                {
                                    Device = new DeviceDTO
                                    {
                                        id = "",
                                        name = $"{socketDevice.ProtocolType} ({socketDevice.IP})",
                                        type = bank,
                                        model = model,
                                        protocol = socketDevice.ProtocolType,
                                        properties = new TCPConnectPropertiesPOS { Host = socketDevice.IP, Port = (uint)socketDevice.Port }
                                    }
                                });
                            }
                        }
                        break;
                }
                return Result.Ok(result);
            }
            catch (Exception ex)
            {
                return Fail(ex);
            }
        }

        /// <summary>
        /// The terminal with its merchants when it answers GetTerminalInfo, otherwise null.
        /// </summary>
        private static POSTerminalSchema Probe(DeviceDTO device)
        {
            try
            {
                using (var manager = new POSManager(device))
                {
                    // LockDevice is called without an operation id. A busy terminal or a failed
                    // GetTerminalInfo makes the port count as having no terminal.
                    if (!manager.LockDevice() || !manager.POSInterface.GetTerminalInfo().Success)
                        return null;
                    var found = new POSTerminalSchema { Device = device };
                    try
                    {
                        // A failure to read merchants is only logged, so a terminal that answered
                        // GetTerminalInfo is still returned, keeping whatever Merchants the new
                        // schema holds.
                        found.Merchants = manager.POSInterface.GetMerchants()?.merchants ?? found.Merchants;
                    }
                    catch (Exception ex)
                    {
                        Log.Information($"Merchants of {device.name} > {ex.Message}");
                    }
                    return found;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at Information level and give null, so one bad port does not
                // stop the search.
                Log.Information($"Search {device.name} > {ex.Message}");
                return null;
            }
        }

        public static Result GetTerminalInfo(DeviceDTO device)
        {
            // Works on the DeviceDTO passed in, so the terminal does not have to be registered.
            if (device == null)
                return Fail(TerminalStatuses.DeviceConfigNotFound);
            return Run(() => new POSManager(device), null, m => m.POSInterface.GetTerminalInfo());
        }

        public static Result GetAcquirers(string device_id)
        {
            // The acquirers are wrapped in Ok as returned, even when they are null.
            return Run(device_id, null, m => Result.Ok(m.POSInterface.GetAcquirers()));
        }

        public static Result GetMerchants(DeviceDTO device)
        {
            if (device == null)
                return Fail(TerminalStatuses.DeviceConfigNotFound);
            return Run(() => new POSManager(device), null, m => Result.Ok(m.POSInterface.GetMerchants()));
        }

        /// <summary>
        /// Registers or updates a terminal; a running driver of the same id is rebuilt with the
        /// new settings on its next command.
        /// </summary>
        public static Result DeviceRegister(DeviceDTO device)
        {
            if (device == null)
                return ValidationFail("POS terminal data is empty");
            try
            {
                // Desk 3200 terminals are stored as Ingenico_All, and a missing protocol is
                // derived from the model before the settings are saved.
                if (device.model == DeviceModel.Ingenico_Desk_3200)
                    device.model = DeviceModel.Ingenico_All;
                if (device.protocol == ProtocolType.none)
                    device.protocol = Terminals.GetProtocolType(device.model);

                // Saving comes first because it yields the id that the in-memory maps are keyed
                // by.
                var id = Program.deviceConfig.RegisterDevice(device);
                lock (Program.devices)
                    Program.devices[id] = new Device(device);
                lock (Program.deviceObject)
                    Program.deviceObject.Remove(id);
                // Logged with the EventType property set to Devices, so the analytics sink picks
                // it up.
                Log.Information("\"{EventType}\" : {EventData}", AnalyticEvents.Devices, JsonConvert.SerializeObject(new[] { device.GetTerminalInfo() }));
                // Returns the device as changed above, with its normalized model and protocol.
                return Result.Ok(device);
            }
            catch (Exception ex)
            {
                return Fail(ex);
            }
        }

        public static Result DeviceDelete(string device_id)
        {
            // An unknown id answers DeviceIdNotFound with the id appended. The entry is read first
            // so its info can still be logged after deletion.
            var device = Program.deviceConfig.GetDevice(device_id);
            if (device == null)
                return Fail(TerminalStatuses.DeviceIdNotFound, device_id);
            // The config entry goes first, then the running Device and the cached driver object,
            // each under its own lock.
            Program.deviceConfig.Delete(device_id);
            lock (Program.devices)
                Program.devices.Remove(device_id);
            lock (Program.deviceObject)
                Program.deviceObject.Remove(device_id);
            Log.Information("\"{EventType}\" : {EventData}", AnalyticEvents.Devices, JsonConvert.SerializeObject(new[] { device.GetTerminalInfo(true) }));
            return Result.Ok(new BaseResponseDTO { success = true });
        }
        #endregion

        #region Operations
        public static Result Purchase(string device_id, PerformPurchaseDTO value)
        {
            if (value == null)
                return Fail(TerminalStatuses.ValueIsNullOrEmpty);
            // The purchase id serves as the operation id for the terminal's lock.
            return Run(device_id, value.id, m => Saved(m, m.POSInterface.Purchase(value)));
        }

        /// <summary>
        /// A refund by rrn, or a void by invoice number when no rrn is given.
        /// </summary>
        public static Result Cancel(string device_id, PerformVoidDTO value)
        {
            if (value == null)
                return Fail(TerminalStatuses.ValueIsNullOrEmpty);
            // An rrn of only spaces counts as none and leads to a void.
            return Run(device_id, value.id, m => Saved(m, string.IsNullOrWhiteSpace(value.rrn) ? m.POSInterface.Void(value) : m.POSInterface.Refund(value)));
        }

        public static Result Ping(string device_id)
        {
            return Run(device_id, null, m => m.POSInterface.Ping());
        }

        /// <summary>
        /// The stored result of the device's last operation; throws ServiceCommandsExceptions
        /// when the device or a stored result is missing.
        /// </summary>
        public static Result LastResultOperation(string device_id)
        {
            // Reads the stored result without calling LockDevice, unlike the commands that go
            // through Run, and without catching exceptions.
            using (var manager = new POSManager(device_id))
                return manager.LastResultOperation(device_id);
        }

        public static Result GetBatchTotals(string device_id, string merchant_id = "")
        {
            // An empty merchant_id is passed to the driver unchanged. Each batch command stores
            // its reply as the last result through Saved.
            return Run(device_id, null, m => Saved(m, m.POSInterface.GetBatchTotals(merchant_id)));
        }

        public static Result PrintBatchTotals(string device_id, string merchant_id = "")
        {
            return Run(device_id, null, m => Saved(m, m.POSInterface.PrintBatchTotals(merchant_id)));
        }

        public static Result PrintBatchJournal(string device_id, string merchant_id = "")
        {
            return Run(device_id, null, m => Saved(m, m.POSInterface.PrintBatchJournal(merchant_id)));
        }

        public static Result Settlement(string device_id, string merchant_id = "")
        {
            return Run(device_id, null, m => Saved(m, m.POSInterface.Settlement(merchant_id)));
        }

        public static Result PrintLastSettleCopy(string device_id, string merchant_id = "")
        {
            return Run(device_id, null, m => Saved(m, m.POSInterface.PrintLastSettleCopy(merchant_id)));
        }
        #endregion
    }
}
