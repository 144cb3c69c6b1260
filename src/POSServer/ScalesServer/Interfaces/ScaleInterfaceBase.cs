/*
 * Base class for scale drivers. It holds the device description, a connected flag and the id of
 * the process that owns the device. LockDevice and UnlockDevice change ownership under one private
 * monitor: locking also marks the device connected, and unlocking clears that flag. The Connected
 * property has a public setter that does not take that monitor. GetWeight here always throws a
 * MethodIsNotSupported ScaleException, so a driver must override it.
 */
using CommonClasses;
using CommonClasses.Devices;
using CommonClasses.Logger;
using CommonClasses.ScalesServer.Devices;
using POSServer.ScalesServer.Exceptions;
using POSServer.ScalesServer.Schemas.Request;
using POSServer.ScalesServer.Schemas.Response;
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;

namespace POSServer.ScalesServer.Interfaces
{
    internal abstract class ScaleInterfaceBase : LoggerContext, IScaleInterface
    {
        private bool isConnected = false;
        protected bool isLocked = false;
        protected string processId { get; set; } = string.Empty;
        public ScaleDeviceDTO ScaleDevice { get; }
        protected DeviceManager DeviceManager;

        public override string LogFileName => "";
        public bool Connected { get => isConnected; set => isConnected = value; }
        public string Id { get; set; } = string.Empty;
        public bool isDeviceLocked => isLocked;
        private object lockObject = new object();


        protected ScaleInterfaceBase(ScaleDeviceDTO scaleDevice)
        {
            // A null device throws at construction, and ScaleDevice has no setter, so it is never
            // null afterwards.
            ScaleDevice = scaleDevice ?? throw new ArgumentNullException(nameof(scaleDevice));
        }

        public bool LockDevice(string idProcess)
        {
            bool res = false;
            if (string.IsNullOrEmpty(idProcess))
            {
                return res;
            }
            lock (lockObject)
            {
                if (isLocked)
                {
                    // Locking again with the owner's id returns true and changes nothing; any
                    // other id gets false while the lock is held.
                    res = processId.Equals(idProcess);
                }
                else
                {
                    isLocked = true;
                    processId = idProcess;
                    isConnected = true;
                    res = true;
                }
            }
            return res;
        }

        public bool LockDevice(string idProcess, string idOperation)
        {
            bool res = false;
            // Passes when either id is given. With only idOperation set, the lock is taken with an
            // empty processId.
            if (string.IsNullOrEmpty(idProcess) && string.IsNullOrEmpty(idOperation))
            {
                return res;
            }
            lock (lockObject)
            {
                if (isLocked)
                {
                    res = processId.Equals(idProcess);
                }
                else
                {
                    isLocked = true;
                    processId = idProcess ?? string.Empty;
                    isConnected = true;
                    res = true;
                }
            }
            return res;
        }

        public bool UnlockDevice(string idProcess)
        {
            lock (lockObject)
            {
                if (isLocked)
                {
                    // A null or empty id releases the lock, whichever process holds it.
                    if (processId.Equals(idProcess) || string.IsNullOrEmpty(idProcess))
                    {
                        isLocked = false;
                        processId = string.Empty;
                        isConnected = false;
                    }
                }
                // True means the device is free afterwards, including when it was never locked;
                // false means another process still holds it.
                return !isLocked;
            }
        }

        public virtual Result GetWeight(WeightRequest request = null)
        {
            string funcName = MethodBase.GetCurrentMethod()?.Name;
            Serilog.Log.Information($"Start run command \"{funcName}\"");
            throw ScaleStatuses.MethodIsNotSupported.ToScaleException($"Command \"{funcName}\" not support.");
        }
    }
}
