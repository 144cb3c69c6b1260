/*
 * Gives a caller exclusive use of one scale's driver for the span of a using block. The
 * constructor finds the device configuration and reuses any driver already held in
 * Program.ScaleDevicesManager under the device id. Otherwise it builds a driver for the
 * MettlerToledoTigerE protocol and registers it there. Callers then call LockDevice, use
 * ScaleInterface only while it returns true, and dispose the manager, which releases the lock only
 * if this instance took it.
 */
using System;
using CommonClasses;
using CommonClasses.Consts;
using CommonClasses.Devices;
using CommonClasses.ScalesServer.Devices;
using CommonClasses.ScalesServer.Devices.ConnectProperties;
using Newtonsoft.Json;
using POSServer.Interface;
using POSServer.ScalesServer.Exceptions;
using POSServer.ScalesServer.Interfaces;
using POSServer.ScalesServer.Protocols.Vagar;
using Serilog;
using Serilog.Core;
using RS232Transport = CommonClasses.Devices.Transport.RS232Transport;

namespace POSServer.ScalesServer
{
    internal class ScaleManager : IDisposable
    {

        private POSServer.ScalesServer.Interfaces.ScaleInterfaceBase scaleInterface;
        private CommonClasses.ScalesServer.Devices.ScaleDeviceDTO device;
        public POSServer.ScalesServer.Interfaces.ScaleInterfaceBase ScaleInterface => scaleInterface;
        public CommonClasses.ScalesServer.Devices.ScaleDeviceDTO Device => device;
        /// <summary>
        /// Each instance gets a fresh value, passed to both the driver's LockDevice and
        /// UnlockDevice, so an unlock carries the same key as the lock it releases.
        /// </summary>
        private readonly string idProcess = System.Guid.NewGuid().ToString();
        private bool isLockedDevice;
        public ScaleManager(CommonClasses.ScalesServer.Devices.ScaleDeviceDTO deviceDTO)
        {
            device = deviceDTO;
            InitializeManager(deviceDTO, (string)(Program.settings.Consts)[CommonClasses.Consts.TypeConst.pathLogs]);
        }
        /// <summary>
        /// The configuration is looked up by id. If the lookup yields null, InitializeManager
        /// throws DeviceConfigNotFound.
        /// </summary>
        public ScaleManager(string id)
        {
            device = Program.ScalesDevicesConfig[DeviceCategory.Scale].GetDeviceConfig(id);
            InitializeManager(device, (string)(Program.settings.Consts)[CommonClasses.Consts.TypeConst.pathLogs]);
        }
        /// <summary>
        /// Unlocks only when LockDevice succeeded, so disposing a manager that never locked, or
        /// failed to lock, leaves the device's lock as it is.
        /// </summary>
        public void Dispose()
        {
            if (isLockedDevice)
            {
                UnlockDevice();
            }
        }
        public bool LockDevice()
        {
            isLockedDevice = scaleInterface.LockDevice(idProcess);
            return isLockedDevice;
        }
        /// <summary>
        /// Calls the driver only while this instance holds the lock, and stores the driver's answer
        /// back into isLockedDevice.
        /// </summary>
        public bool UnlockDevice()
        {
            if (isLockedDevice)
            {
                isLockedDevice = scaleInterface.UnlockDevice(idProcess);
            }
            return isLockedDevice;
        }
        private void InitializeManager(CommonClasses.ScalesServer.Devices.ScaleDeviceDTO deviceConfig, string pathToLogs = null)
        {
            Serilog.Log.Information("Run command \"InitializeManager()\"");
            if (deviceConfig == null)
            {
                throw POSServer.ScalesServer.Exceptions.ExceptionExtensions.ToScaleException(ScaleStatuses.DeviceConfigNotFound, null);
            }
            // This stays true unless a new driver is needed and the protocol has no driver class
            // here. It is checked before the null check, so an unsupported protocol reports
            // DeviceNotSupported rather than DeviceManagerIsNotInitialized.
            bool knowDevice = true;
            // A blank id skips the cache, so a new driver is built and never registered, and each
            // such manager then owns its own driver.
            if (!string.IsNullOrWhiteSpace(deviceConfig.Id) && Program.ScaleDevicesManager.ContainsKey(deviceConfig.Id))
            {
                scaleInterface = Program.ScaleDevicesManager[deviceConfig.Id];
            }
            // A driver found in the cache skips creation, the protocol check and the logging
            // below.
            if (scaleInterface == null)
            {
                Serilog.Log.Information(String.Format("Initialize interface {0}", deviceConfig.Protocol));
                try
                {
                    if (deviceConfig.Protocol == CommonClasses.ScalesServer.Devices.ScaleProtocols.MettlerToledoTigerE)
                    {
                        scaleInterface = new POSServer.ScalesServer.Protocols.Vagar.MettlerToledoTigerE(deviceConfig);
                    }
                    else
                    {
                        knowDevice = false;
                    }
                    if (!string.IsNullOrWhiteSpace(deviceConfig.Id) && scaleInterface != null)
                    {
                        // GetOrAdd keeps the entry that is already present if another thread
                        // registered one first, and this instance then uses that driver.
                        scaleInterface = Program.ScaleDevicesManager.GetOrAdd(deviceConfig.Id, scaleInterface);
                    }
                }
                catch (Exception e)
                {
                    Serilog.Log.Fatal(e.Message);
                    // A throw from a driver constructor is logged and rethrown as a scale
                    // exception that carries the device configuration serialized as JSON.
                    throw POSServer.ScalesServer.Exceptions.ExceptionExtensions.ToScaleException(e, JsonConvert.SerializeObject(deviceConfig) ?? "");
                }
                if (knowDevice == false)
                {
                    throw POSServer.ScalesServer.Exceptions.ExceptionExtensions.ToScaleException(ScaleStatuses.DeviceNotSupported, "'" + deviceConfig.Protocol.ToString() + "'");
                }
                if (scaleInterface == null)
                {
                    throw POSServer.ScalesServer.Exceptions.ExceptionExtensions.ToScaleException(ScaleStatuses.DeviceManagerIsNotInitialized, null);
                }
                Serilog.Log.Information("Initialize interface success");
            }
        }
    }
}
