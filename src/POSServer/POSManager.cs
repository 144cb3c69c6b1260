/*
 * Wraps one payment terminal for the length of a request. The constructors look up the device
 * settings, then reuse or create the protocol driver object. That driver is cached in
 * Program.deviceObject by device id, so later managers for the same id share it. Callers lock the
 * device under this manager's process id (optionally tagged with an operation id), run work
 * through POSInterface, then record the outcome with SaveResult, which writes it both to the
 * shared driver's lastOperationResult and to Program.storage. GetResult waits while that operation
 * is still the driver's last one and the device stays locked, then reads the stored result;
 * Dispose releases a lock this manager still holds.
 */
using System;

using CommonClasses;

using Newtonsoft.Json;

using POSServer.DataStorage;
using POSServer.Interface;
using POSServer.POSTerminals;
using POSServer.POSTerminals.KKM;
using POSServer.POSTerminals.SSI.ECR;
using POSServer.POSTerminals.SSI;

using Serilog;
using POSServer.POSTerminals.AsaPECr;
using CommonClasses.Consts;

namespace POSServer
{
    internal class POSManager : IDisposable
    {
        /// <summary>
        /// Random per-instance id passed as the owner when locking and unlocking the shared driver,
        /// so this manager's lock is told apart from any other manager's lock on the same driver.
        /// </summary>
        private readonly string idProcess = Guid.NewGuid().ToString();
        /// <summary>
        /// Set only by LockDevice(string) when a non-blank operation id is given; stays empty
        /// otherwise.
        /// </summary>
        private string idOperation = String.Empty;
        public string Language { get; set; } = "ua"; 
        public readonly DeviceDTO device;
        public POSInterfaceBase POSInterface;
        /// <summary>
        /// Reads through to the shared driver, giving an empty string instead of null when there is
        /// no driver or it has no last operation id.
        /// </summary>
        public string idLastOperation => POSInterface?.idLastOperation == null ? String.Empty : POSInterface.idLastOperation;
        public bool isConnected;
        /// <summary>
        /// True only while this manager believes it holds the driver lock; Dispose and UnlockDevice
        /// use it to decide whether to call the driver.
        /// </summary>
        private bool isLockedDevice;

        public POSManager(string id_terminal)
        {
            // Looks the terminal up in the loaded device configuration; a null result makes
            // InitializeManager throw DeviceConfigNotFound.
            device = Program.deviceConfig.GetDeviceConfig(id_terminal);
            POSInterface = InitializeManager(device, (string)Program.settings.Consts[TypeConst.pathLogs]);
        }

        public POSManager(DeviceDTO deviceDTO)
        {
            device = deviceDTO;
            POSInterface = InitializeManager(deviceDTO, (string)Program.settings.Consts[TypeConst.pathLogs]);
        }

        public void Dispose()
        {
            // Unlocks only if this instance took the lock, so disposing a manager that never
            // locked leaves another holder's lock alone.
            if (isLockedDevice) UnlockDevice();
        }

        /// <summary>
        /// полная инишиализация устройтсва и внутренрних классов
        /// </summary>
        private POSInterfaceBase InitializeManager(DeviceDTO deviceConfig, string pathToLogs = null)
        {
            Log.Information($"Run command \"{nameof(InitializeManager)}()\"");

            // Cleared first so that no driver from an earlier assignment survives when the cache
            // lookup below misses.
            POSInterface = null;

            if (deviceConfig == null)
            {
                throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.DeviceConfigNotFound);
            }

            var isInitialize = true;
            // A cached driver for this id is reused, so its lock state and last result are shared
            // across managers; a blank id is never cached and gets a new driver each time.
            if (!String.IsNullOrWhiteSpace(deviceConfig.id) && Program.deviceObject.ContainsKey(deviceConfig.id))
            {
                POSInterface = Program.deviceObject[deviceConfig.id];
            }

            if (POSInterface == null)
            {
                Log.Information($"Initialize interface {deviceConfig.protocol}");
                try
                {
                    ProtocolType protocol = deviceConfig.protocol;
                    switch (protocol)
                    {
                        case ProtocolType.BPOS1_NO_CONFIRM:
                        case ProtocolType.IngenicoBPOS:
                            POSInterface = new IngenicoBPOS(deviceConfig, pathToLogs);
                            break;
                        case ProtocolType.PrivatJSON:
                            POSInterface = new PrivatJSON(deviceConfig, pathToLogs);
                            break;
                        case ProtocolType.VerifonePrintec:
                            POSInterface = new VerifonePrintec(deviceConfig, pathToLogs);
                            break;
                        case ProtocolType.SSIJson:
                            POSInterface = new JSON(deviceConfig, pathToLogs);
                            break;
                        case ProtocolType.SSIECR:
                            POSInterface = new ECR98(deviceConfig, pathToLogs);
                            break;
                        // Both KKM versions use the KKM20 class; a TCP connection setting selects
                        // the constructor that also takes the shared socket client registry.
                        case ProtocolType.KKM_2_0: case ProtocolType.KKM_3_0:
                            if (deviceConfig.properties is CommonClasses.Devices.Transport.ConnectProperties.POS.TCPConnectPropertiesPOS)
                            {
                                POSInterface = new KKM20(deviceConfig, Program.socketDeviceClients, pathToLogs);
                            }
                            else
                            {
                                POSInterface = new KKM20(deviceConfig, pathToLogs);
                            }
                            break;
                        case ProtocolType.Asap_PEC:
                            POSInterface = new Asap(deviceConfig, (string)Program.settings.Consts[CommonClasses.Consts.TypeConst.pathConfig], pathToLogs);
                            break;
                        default:
                            // Marks the protocol unsupported; POSInterface stays null and the
                            // check after the try reports it.
                            isInitialize = false;
                            break;
                    }

                    // Stores the new driver under its id; the indexer branch covers an entry that
                    // already exists, where Add would throw on the duplicate key.
                    if (!String.IsNullOrWhiteSpace(deviceConfig.id) && POSInterface != null)
                    {
                        if (Program.deviceObject.ContainsKey(deviceConfig.id))
                        {
                            Program.deviceObject[deviceConfig.id] = POSInterface;
                        }
                        else
                        {
                            Program.deviceObject.Add(deviceConfig.id, POSInterface);
                        }   
                    }
                }
                catch(Exception ex)
                {
                    Log.Fatal(ex.Message);
                    // Any construction failure is rethrown with the code, message and description
                    // taken from ex.AdditionalData(), with the device settings serialized to JSON
                    // appended to the message.
                    var ex_data = ex.AdditionalData();
                    throw new ServiceCommandsExceptions(ex_data.ErrorCode, $"{ex_data.ErrorMessage} => {JsonConvert.SerializeObject(deviceConfig)}", ex_data.ErrorDescription);
                }
            }

            // The unknown-protocol check comes before the null check, so an unsupported protocol
            // reports ProtocolIsNotSupported and not a generic initialisation error.
            if (!isInitialize)
            {
                throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.ProtocolIsNotSupported, $"'{deviceConfig.protocol}'");
            }

            if (POSInterface == null)
            {
                throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.DeviceManagerIsNotInitialized);
            }

            Log.Information($"Initialize interface success");

            return POSInterface;
        }


        public bool LockDevice()
        {
            // Locks the shared driver under this manager's process id; the returned success
            // becomes the local lock flag.
            isLockedDevice = POSInterface.LockDevice(idProcess);
            return isLockedDevice;
        }

        public bool LockDevice(string id_operation)
        {
            // A blank operation id falls back to the plain lock and leaves idOperation unchanged.
            if (String.IsNullOrWhiteSpace(id_operation)) return LockDevice();
            idOperation = id_operation;
            isLockedDevice = POSInterface.LockDevice(idProcess, idOperation);
            return isLockedDevice;
        }

        public bool UnlockDevice()
        {
            // Calls the driver only when this manager holds the lock; the flag is then set to
            // whatever the driver's UnlockDevice returns, and that value is returned.
            if (isLockedDevice) isLockedDevice = POSInterface.UnlockDevice(idProcess);
            return isLockedDevice;
        }

        public bool SaveResult(object data)
        {
            var res = false;
            try
            {
                // A null payload is recorded as a failed result with status 400 and the
                // ValueIsNullOrEmpty texts in this manager's language.
                if (data == null)
                {
                    var errRes = new ErrorResponse
                    {
                        success = false,
                        code = TerminalStatuses.ValueIsNullOrEmpty.Code(),
                        description = TerminalStatuses.ValueIsNullOrEmpty.Description(this.Language),
                        error = TerminalStatuses.ValueIsNullOrEmpty.DescriptionAdditional(this.Language),
                    };
                    POSInterface.lastOperationResult = Result.Fail(errRes, 400);
                }
                else
                {
                    // The payload is expected to be a BaseResponseDTO; any other type gives null
                    // here, the success check then throws, and the catch clears the last result
                    // and returns false.
                    var baseRes = data as BaseResponseDTO;
                    if (baseRes.success)
                    {
                        POSInterface.lastOperationResult = Result.Ok(baseRes);
                    }
                    else
                    {
                        // Maps the failed response onto ErrorResponse: its error text becomes
                        // description, its msg becomes error, and its result payload is kept.
                        var errRes = new ErrorResponse();
                        errRes.success = false;
                        errRes.code = baseRes.code;
                        errRes.description = baseRes.error;
                        errRes.error = baseRes.msg;
                        errRes.result = baseRes.result;
                        POSInterface.lastOperationResult = Result.Fail(errRes, 400);
                    }
                }

                // Persisted under the device id and the driver's current last operation id, which
                // is the key GetResult later reads; a null device gives a null id.
                Program.storage.AddResponse(device?.id, idLastOperation, POSInterface.lastOperationResult);
                res = true;
            }
            catch(Exception ex)
            {
                Log.Fatal("Exception > " + ex.Message);
                POSInterface.lastOperationResult = null;
            }

            return res;
        }

        public Result GetResult(string id_operation)
        {
            // Polls every 500 ms while the requested id is still the driver's last operation and
            // the device is locked, for as long as that holds; any other id reads storage at once.
            while (id_operation.Equals(idLastOperation) && POSInterface.isDeviceLocked)
            {
                System.Threading.Thread.Sleep(500);
            }
            return Program.storage.GetResponse(device?.id, id_operation);
        }
        public ResponseDTO GetTransactionOperation(string id_operation)
        {
            ResponseDTO ret = null;
            try
            {
                // Exceptions from the storage read are logged and turn into a null return.
                ret = Program.storage.GetTransaction(device?.id, id_operation);
            }
            catch(Exception ex)
            {
                Log.Fatal("Exception > " + ex.Message);
            }
            return ret;
        }

        public Result LastResultOperation(string device_id)
        {
            // Uses the id passed in, not this manager's device.
            return Program.storage.GetLastResult(device_id);
        }
    }
}
