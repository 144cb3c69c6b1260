/*
 * Hosted background service that keeps scale drivers in step with the configuration. Every two
 * seconds, under _lock, it walks the configured scale devices. For each one it makes sure a
 * DeviceManager exists for the device's connection path and a driver exists for its id, rebuilding
 * the driver when the cached one was made for a different ScaleDeviceDTO. Devices on the same
 * connection path share one DeviceManager. Each driver is also offered to
 * Program.ScaleDevicesManager, which ScaleManager reads, but an id already present there keeps its
 * entry.
 */
using CommonClasses;
using CommonClasses.Consts;
using CommonClasses.Devices;
using CommonClasses.Devices.Transport;
using CommonClasses.ScalesServer.Devices;
using CommonClasses.ScalesServer.Devices.ConnectProperties;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using POSServer.ScalesServer.Exceptions;
using POSServer.ScalesServer.Interfaces;
using POSServer.ScalesServer.Protocols.Vagar;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ThreadState = System.Threading.ThreadState;

namespace POSServer.ScalesServer
{
    public class ScalesService : BackgroundService
    {
        private readonly ILogger<ScalesService> _logger;
        private readonly List<ScaleDeviceDTO> _scales = new List<ScaleDeviceDTO>();
        /// <summary>
        /// Keyed by connection path, so every configured id that names the same port gets the same
        /// DeviceManager instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceManager> _deviceManagersByConnectPath = new ConcurrentDictionary<string, DeviceManager>(); // { <connect_path>, <device> }
        private readonly ConcurrentDictionary<string, ScaleInterfaceBase> _scaleManagerById = new ConcurrentDictionary<string, ScaleInterfaceBase>(); // { <id>, <manager> }
        private readonly object _lock = new object();
        public ScalesService(ILogger<ScalesService> logger)
        {
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                lock (_lock)
                {
                    foreach (var scaleDevice in Program.ScalesDevicesConfig[DeviceCategory.Scale].Devices)
                    {
                        // Calculate scales from configuration storages
                        InitializeScaleInstance(scaleDevice);
                    }
                }

                // Cancelling stoppingToken makes Task.Delay throw, which ends the loop during the
                // wait as well as at the loop check.
                await Task.Delay(2000, stoppingToken);
            }
        }


        /// <summary>
        /// Taking and releasing _lock makes Dispose wait for any refresh pass in progress to finish
        /// before the base class disposes.
        /// </summary>
        public override void Dispose()
        {
            lock (_lock)
            {
            }
            base.Dispose();
        }

        private void AddDevice(ScaleInterfaceBase scaleManager, DeviceManager deviceManager)
        {
            // Overwrites both entries, unlike the GetOrAdd calls in InitializeScaleInstance.
            _scaleManagerById[scaleManager.ScaleDevice.Id] = scaleManager;
            _deviceManagersByConnectPath[ConnectionPath.GetConnectionPath(scaleManager.ScaleDevice.Properties)] = deviceManager;
        }

        private bool InitializeScaleInstance(ScaleDeviceDTO scaleDTO)
        {
            try
            {
                // Any exception in this block is logged and turns into false, including
                // ConcurrentDictionary's ArgumentNullException for a null key. ExecuteAsync
                // ignores the result and moves on to the next device.
                DeviceManager existDevice = _deviceManagersByConnectPath.GetOrAdd(scaleDTO?.Properties.GetConnectionPath(), new DeviceManager(scaleDTO?.Properties));
                // The protocol is not supported when CreateManager returns null, and that null is
                // what gets stored. A cached driver is kept only while it serves the settings
                // configured now.
                ScaleInterfaceBase existManager = _scaleManagerById.AddOrUpdate(scaleDTO?.Id, CreateManager(scaleDTO, existDevice),
                    (id, cached) => cached?.ScaleDevice == scaleDTO ? cached : CreateManager(scaleDTO, existDevice));
                // GetOrAdd does not replace an existing entry, so an id already in the global map
                // keeps its old driver even when AddOrUpdate above built a new one.
                Program.ScaleDevicesManager.GetOrAdd(scaleDTO?.Id, existManager);
            }
            catch (Exception e)
            {
                Log.Fatal("InitializeScaleInstance > " + e.Message, e);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns null for any protocol other than MettlerToledoTigerE, and
        /// InitializeScaleInstance stores that null as the id's driver.
        /// </summary>
        private ScaleInterfaceBase CreateManager(ScaleDeviceDTO scaleDTO, DeviceManager deviceManager)
        {
            if (scaleDTO.Protocol == ScaleProtocols.MettlerToledoTigerE)
            {
                return new POSServer.ScalesServer.Protocols.Vagar.MettlerToledoTigerE(scaleDTO, deviceManager);
            }
            return null;
        }

        #region Methods

        internal ScaleInterfaceBase GetScaleManagerById(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId)) return null;
            return _scaleManagerById.TryGetValue(deviceId, out var device) ? device : null;
        }
        public DeviceManager GetDeviceManagerById(string deviceId)
        {
            // The lookup goes through the driver's own properties, so an id with no driver, or a
            // driver without properties, returns null.
            var conectPath = GetScaleManagerById(deviceId)?.ScaleDevice?.Properties?.GetConnectionPath();
            return GetDeviceManagerByConnectPath(conectPath);
        }
        public DeviceManager GetDeviceManagerByConnectPath(string connectPath)
        {
            if (string.IsNullOrWhiteSpace(connectPath)) return null;
            return _deviceManagersByConnectPath.TryGetValue(connectPath, out var deviceManager) ? deviceManager : null;
        }

        private ScaleInterfaceBase GetScaleManager(string deviceId)
        {
            return null;
        }
        #endregion Methods
    }
}
