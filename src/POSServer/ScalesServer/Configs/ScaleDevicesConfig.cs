using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonClasses.ScalesServer.Devices;
using Newtonsoft.Json;
using Serilog;

namespace POSServer.ScalesServer.Configs
{
    /// <summary>
    /// Registered scales, kept as a JSON list in scales.cfg; every change is written back to the
    /// file the configuration was loaded from or last saved to.
    /// </summary>
    class ScaleDevicesConfig
    {
        private readonly object lockDevice = new object();
        private readonly Dictionary<string, ScaleDeviceDTO> devices = new Dictionary<string, ScaleDeviceDTO>();
        private string fileConfig;

        /// <summary>
        /// A copy, so it can be enumerated while scales are registered or deleted.
        /// </summary>
        public IEnumerable<ScaleDeviceDTO> Devices
        {
            get { lock (lockDevice) return devices.Values.ToArray(); }
        }

        public ScaleDevicesConfig() { }

        public ScaleDevicesConfig(string path)
        {
            fileConfig = path;
            try
            {
                foreach (var device in JsonConvert.DeserializeObject<List<ScaleDeviceDTO>>(File.ReadAllText(path)) ?? new List<ScaleDeviceDTO>())
                    if (!string.IsNullOrWhiteSpace(device?.Id))
                        devices[device.Id] = device;
            }
            catch (Exception ex)
            {
                Log.Fatal($"Load scales config \"{path}\" > {ex.Message}");
            }
        }

        public bool SaveConfig(string path)
        {
            try
            {
                lock (lockDevice)
                {
                    fileConfig = path;
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                    File.WriteAllText(path, JsonConvert.SerializeObject(devices.Values.ToList(), Formatting.Indented));
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Fatal($"Save scales config \"{path}\" > {ex.Message}");
                return false;
            }
        }

        public ScaleDeviceDTO[] DevicesInfo(string codeRegistration = null) => Devices.ToArray();

        public bool IsFind(string id, out ScaleDeviceDTO device)
        {
            device = GetDeviceConfig(id);
            return device != null;
        }

        /// <summary>
        /// A blank id gets a new GUID; an existing id is replaced.
        /// </summary>
        public string RegisterDevice(ScaleDeviceDTO device)
        {
            if (string.IsNullOrWhiteSpace(device.Id))
                device.Id = Guid.NewGuid().ToString();
            lock (lockDevice)
                devices[device.Id] = device;
            Save();
            return device.Id;
        }

        /// <summary>
        /// Null for a blank or unknown id.
        /// </summary>
        public ScaleDeviceDTO GetDeviceConfig(string id)
        {
            lock (lockDevice)
                return !string.IsNullOrWhiteSpace(id) && devices.TryGetValue(id, out var device) ? device : null;
        }

        public bool Delete(string id)
        {
            bool removed;
            lock (lockDevice)
                removed = id != null && devices.Remove(id);
            Save();
            return removed;
        }

        private void Save()
        {
            if (!string.IsNullOrEmpty(fileConfig))
                SaveConfig(fileConfig);
        }
    }
}
