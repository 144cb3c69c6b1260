/*
 * Implements the scale API's commands as static methods that wrap each outcome in a Result.
 * Outcomes are success payloads, 400 failures built from an exception's or status's additional
 * data, or 422 validation errors for a missing device. Most methods are extension methods on
 * ScaleDevicesConfig, which holds the registered device configurations. Drivers live in
 * Program.ScaleDevicesManager: DeviceRegister swaps the driver when a known device is
 * re-registered, and GetWeight wraps each read in a ScaleManager so the device is locked for the
 * read and released afterwards.
 */
using POSServer.ScalesServer.Swagger.Filters.Schemas;
using System;
using System.Collections.Generic;
using CommonClasses;
using CommonClasses.ClassesExtension;
using System.Collections.Concurrent;
using System.Threading;
using System.Security.AccessControl;
using CommonClasses.ScalesServer.Devices;
using CommonClasses.ScalesServer.Devices.ConnectProperties;
using CommonClasses.Devices.Search;
using POSServer.ScalesServer.Protocols.Vagar;
using POSServer.Interface;
using CommonClasses.SwaggerSchemas.Devices.Scales;
using CommonClasses.Devices.Transport;
using ThreadState = System.Threading.ThreadState;
using System.Linq;
using POSServer.ScalesServer.Exceptions;
using CommonClasses.Response;
using Serilog;

namespace POSServer.ScalesServer
{
    internal static class ServiceCommands
    {
        /// <summary>
        /// Мова відповіді
        /// </summary>
        public static string Language { get; set; } = "ua";
        /// <summary>
        /// Отримати карту налаштувань внутрішніх пристроїв
        /// </summary>
        /// <returns></returns>
        public static Result GetSetupMap()
        {
            try
            {
                List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
                // The map is fixed: one model, CAS, with one protocol, MettlerToledoTigerE, at
                // baud rate "4800" given as a string. Serialized, it looks like [{value:"CAS",
                // description:…, protocols:[{value:"MettlerToledoTigerE", description:…,
                // baudrate:"4800"}]}].
                List<Dictionary<string, object>> protocols = new List<Dictionary<string, object>>()
                {
                    new Dictionary<string,object> {
                        {"value", CommonClasses.ScalesServer.Devices.ScaleProtocols.MettlerToledoTigerE.ToString()},
                        {"description", CommonClasses.ScalesServer.Devices.ScaleProtocols.MettlerToledoTigerE.GetDescription()},
                        {"baudrate","4800" }
                    }
                };
                result.Add(new Dictionary<string, object>
                {
                    { "value", ScaleModels.CAS.ToString() },
                    { "description", ScaleModels.CAS.GetDescription() },
                    { "protocols", protocols }
                });
                return Result.Ok(result.ToArray());
            }
            catch (Exception ex) 
            {
                // Any failure becomes a 400 whose code and texts come from the exception's
                // additional data.
                var exep = ex.AdditionalData();
                return Result.Fail(new ErrorResponse() { success = false, code = exep.ErrorCode, description = exep.ErrorMessage, error = exep.ErrorDescription }, 400);
            }
        }
        /// <summary>
        /// Отримати список зареєстрованих пристроїв
        /// </summary>
        /// <param name="CodeRegistration"></param>
        /// <returns></returns>
        public static Result GetDevices(this POSServer.ScalesServer.Configs.ScaleDevicesConfig devicesConfig, string CodeRegistration = null)
        {
            try
            {
                var devices = devicesConfig.DevicesInfo(CodeRegistration);
                return Result.Ok(devices);
            }
            catch (Exception ex) 
            {
                var exep = ex.AdditionalData();
                // Failures use the same fields as the other commands but are built with the
                // CommonClasses.Response.Error type.
                return Result.Fail(new CommonClasses.Response.Error() { success = false, code = exep.ErrorCode, description = exep.ErrorMessage, error = exep.ErrorDescription }, 400);
            }
        }
        /// <summary>
        /// Пошук пристроїв
        /// </summary>
        /// <param name="RequestQuery"></param>
        /// <returns></returns>
        public static Result SearchScales(Dictionary<string, object> RequestQuery)
        {
            // found_scales and unrecognized_scales are the result's own lists, so adding to them
            // fills the SearchScaleResult that is returned.
            ScaleDeviceSearchResultSchema SearchScaleResult = new ScaleDeviceSearchResultSchema();
            List<ScaleDeviceDTO> found_scales = SearchScaleResult.ScaleDevices;
            List<CommonClasses.TerminalsData.DeviceDataUSB> unrecognized_scales = SearchScaleResult.DevicesUSB;
            RequestQuery.TryGetValue("TypeConnect", out var typeConnect);
            RequestQuery.TryGetValue("DeviceModel", out var model);
            RequestQuery.TryGetValue("Protocol", out var protocol);
            // A missing key falls back to rs232, Vagar or MettlerToledoTigerE. A value that is
            // present must be boxed as the enum type, because the casts below unbox; another type,
            // such as a string, throws InvalidCastException and the search fails with 400.
            typeConnect ??= TransportTypes.rs232;
            model ??= ScaleModels.Vagar;
            protocol ??= ScaleProtocols.MettlerToledoTigerE;

            try
            {
                // Only rs232 triggers a search. Any other transport returns the empty result.
                switch ((TransportTypes)typeConnect)
                {
                    case TransportTypes.rs232:
                        RequestQuery.TryGetValue("Baudrate", out var baudrate);
                        USBDeviceTracker tracker = new USBDeviceTracker();
                        // Every serial device the tracker reports is probed in turn.
                        List<CommonClasses.TerminalsData.DeviceDataUSB> usb_devices = tracker.StartTracking(90);
                        if (usb_devices?.Count > 0)
                        {
                            foreach (CommonClasses.TerminalsData.DeviceDataUSB device in usb_devices)
                            {
                                // The port number is taken from the port name, so "COM7" gives
                                // port 7. A name that is not a number once "COM" is removed sends
                                // the device to the unrecognized list.
                                if (uint.TryParse(device.Port.Replace("COM", ""), out var port))
                                {
                                    // The probe configuration uses MettlerToledoTigerE at 4800
                                    // baud together with the requested model.
                                    ScaleDeviceDTO scaleDevice = new ScaleDeviceDTO()
                                    {
                                        Name = $"Ваги ({device.Port})",
                                        Protocol = ScaleProtocols.MettlerToledoTigerE,
                                        Model = (ScaleModels)model,
                                        Properties = new ScaleRS232() { port = port, baudrate = 4800 }
                                    };
                                    // The driver is built directly rather than through
                                    // ScaleManager, so no ScaleManager lock is taken and this code
                                    // adds nothing to Program.ScaleDevicesManager. A probe that
                                    // throws ends the whole search with 400 instead of marking
                                    // only that device unrecognized.
                                    MettlerToledoTigerE vagarDevice = new MettlerToledoTigerE(scaleDevice);
                                    var weight = vagarDevice.GetWeight();
                                    if (weight.Success == true)
                                    {
                                        found_scales.Add(scaleDevice);
                                    }
                                    else
                                    {
                                        // A device whose read fails is still reported, in the
                                        // unrecognized list, with its USB data.
                                        unrecognized_scales.Add(device);
                                    }
                                }
                                else
                                {
                                    unrecognized_scales.Add(device);
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
                return Result.Ok(SearchScaleResult);
            }
            catch (Exception ex) 
            {
                ExceptionAdditionalData additionalData = ex.AdditionalData();
                return Result.Fail(new ErrorResponse() { success = false, code = additionalData.ErrorCode, description = additionalData.ErrorMessage, error = additionalData.ErrorDescription }, 400);
            }
        }
        /// <summary>
        /// Зареєструвати пристрій
        /// </summary>
        /// <param name="deviceDTO"></param>
        /// <returns></returns>
        public static Result DeviceRegister(this POSServer.ScalesServer.Configs.ScaleDevicesConfig devicesConfig, ScaleDeviceDTO deviceDTO)
        {
            // Logs the incoming configuration as JSON, or "Empty device" when none is given.
            Log.Information(deviceDTO == null ? "Empty device" : Newtonsoft.Json.JsonConvert.SerializeObject(deviceDTO) ?? "");
            // A null body is answered with 422 and one validation error of type "Scale" that
            // carries the DeviceConfigNotFound description in Language.
            if (deviceDTO == null)
            {
                CommonClasses.Response.HTTPValidationError vErrors = new CommonClasses.Response.HTTPValidationError();
                vErrors.Detail = new CommonClasses.Response.ValidationError[0];
                var errors = vErrors.Detail.ToList();
                errors.Add(new CommonClasses.Response.ValidationError()
                {
                    ErrorMessage = ScaleStatuses.DeviceConfigNotFound.Description(Language),
                    ErrorType = "Scale"
                });
                vErrors.Detail = errors.ToArray();
                return Result.Fail(vErrors, 422);
            }
            // found is true for a device with no id and for one whose id the configuration already
            // knows. Only an unknown, non-blank id yields false.
            var found = string.IsNullOrWhiteSpace(deviceDTO?.Id) || devicesConfig.IsFind(deviceDTO?.Id, out var existDevice);
            var deviceId = devicesConfig.RegisterDevice(deviceDTO);
            // Replacing the driver needs all three conditions: found, a non-empty returned id, and
            // an existing driver for that id. A first registration creates no driver here.
            if (found && string.IsNullOrEmpty(deviceId) == false && Program.ScaleDevicesManager.ContainsKey(deviceId))
            {
                // An update: the driver of the old settings is dropped and one for the new settings is registered.
                Program.ScaleDevicesManager.TryRemove(deviceId, out _);
                // With the old entry removed, the constructor builds a driver from deviceDTO and
                // registers it under deviceDTO.Id. Dispose then does nothing, because no lock was
                // taken.
                new ScaleManager(deviceDTO).Dispose();
            }
            return Result.Ok(deviceDTO);
        }
        /// <summary>
        /// Отримати пристрій по його ID
        /// </summary>
        /// <param name="device_id"></param>
        /// <returns></returns>
        public static ScaleDeviceDTO GetDevice(this POSServer.ScalesServer.Configs.ScaleDevicesConfig devicesConfig, string device_id)
        {
            // Returns null unless the id has an entry in the driver map, even when the
            // configuration holds the device.
            return string.IsNullOrEmpty(device_id) || Program.ScaleDevicesManager.ContainsKey(device_id) == false
                ? null
                : devicesConfig.GetDeviceConfig(device_id);
        }
        /// <summary>
        /// Видалити пристрій із списку зареєстрованих
        /// </summary>
        /// <param name="device_id"></param>
        /// <returns></returns>
        public static Result DeviceDelete(this POSServer.ScalesServer.Configs.ScaleDevicesConfig devicesConfig, string device_id)
        {
            Log.Information("Start delete device " + device_id);
            // A null or empty id is treated like an unknown one and answered with 422.
            ScaleDeviceDTO scaleDevice = string.IsNullOrEmpty(device_id) ? null : devicesConfig.GetDeviceConfig(device_id);
            if (scaleDevice == null)
            {
                CommonClasses.Response.HTTPValidationError vErrors = new CommonClasses.Response.HTTPValidationError();
                vErrors.Detail = new CommonClasses.Response.ValidationError[0];
                var errors = vErrors.Detail.ToList();
                errors.Add(new CommonClasses.Response.ValidationError()
                {
                    ErrorMessage = ScaleStatuses.DeviceConfigNotFound.Description(Language),
                    ErrorType = "Scale"
                });
                vErrors.Detail = errors.ToArray();
                return Result.Fail(vErrors, 422);
            }
            devicesConfig.Delete(device_id);
            return Result.Ok(new CommonClasses.Response.ResponseBase());
        }
        
        /// <summary>
        /// Отримати вагу з вагового пристрою
        /// </summary>
        /// <param name="device_id"></param>
        /// <returns></returns>
        public static Result GetWeight(string device_id)
        {
            // A blank id fails at once with a 400 built from DeviceIdNotFound, before any
            // configuration lookup.
            if (string.IsNullOrWhiteSpace(device_id))
            {
                ExceptionAdditionalData exp = ScaleStatuses.DeviceIdNotFound.AdditionalData();
                return Result.Fail(new ErrorResponse()
                                    {success = false,
                                     code = exp.ErrorCode,
                                     description = exp.ErrorMessage,
                                     error = exp.ErrorDescription}
                                    , 400);
            }
            try
            {
                // Construction failures, such as DeviceConfigNotFound or DeviceNotSupported from
                // InitializeManager, reach the catch below and become a 400.
                using (POSServer.ScalesServer.ScaleManager scaleManager = new POSServer.ScalesServer.ScaleManager(device_id))
                {
                    if (scaleManager.LockDevice())
                    {
                        // Returning from inside the using block still runs Dispose after GetWeight
                        // completes, so the lock covers the whole read and is released afterwards.
                        return scaleManager.ScaleInterface.GetWeight();
                    }
                    else
                    {
                        // If the driver refuses the lock, the request gets a 400 with the
                        // DeviceBusy code and texts.
                        var status = TerminalStatuses.DeviceBusy;
                        return Result.Fail(new ErrorResponse()
                                            {
                                                success = false,
                                                code = status.Code(),
                                                description = status.Description(Language),
                                                error = status.DescriptionAdditional(Language)
                                            }
                                            , 400);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionAdditionalData exep = ex.AdditionalData();
                return Result.Fail(new ErrorResponse()
                    {
                        success = false,
                        code = exep.ErrorCode,
                        description = exep.ErrorMessage,
                        error = exep.ErrorDescription
                    }
                    , 400);
            }

        }
    }
}
