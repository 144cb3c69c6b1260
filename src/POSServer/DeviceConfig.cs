/*
 * Keeps an in-memory table of POS device configurations keyed by device id and persists it as a
 * JSON array in the configured file. LoadConfig reads the file, normalizes each entry's model and
 * protocol, stores it, and also registers a live Device in Program.devices. SaveConfig writes the
 * table back with enums as strings. The other members look up, add, replace or remove entries by
 * id, and adding or registering an existing id overwrites that entry rather than failing.
 */
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using POSServer.Interface;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace POSServer
{
    class DeviceConfig
    {
        private readonly Object lockDevice = new Object();
        /// <summary>
        /// Keyed by DeviceDTO.id; Add and SetDeviceConfig replace the whole DTO stored for an id.
        /// </summary>
        Dictionary<string, DeviceDTO> POSTerminals = new Dictionary<string, DeviceDTO>();
        public string fileConfig = string.Empty;

        public int Count { get => POSTerminals.Count; }

        public DeviceConfig()
        {

        }
        public DeviceConfig(string fname)
        {
            // fileConfig is set before loading so a later SaveConfig writes back to the same file
            // even when loading fails.
            this.fileConfig = fname;
            LoadConfig(fname);
        }

        public bool LoadConfig(string fname)
        {
            bool ret = false;

            // A missing file returns false without touching the table or Program.devices.
            if (File.Exists(fname))
            {
                using (StreamReader sr = new StreamReader(fname))
                {
                    try
                    {
                        var jsonString = sr.ReadToEnd();
                        var list = JsonConvert.DeserializeObject<List<DeviceDTO>>(jsonString);

                        foreach (var dtoDevice in list)
                        {
                            if (dtoDevice != null)
                            {
                                // Desk 3200 entries are stored as Ingenico_All, and a protocol of
                                // none is filled in from the model, so the next SaveConfig writes
                                // these values back.
                                if (dtoDevice.model == DeviceModel.Ingenico_Desk_3200)
                                {
                                    dtoDevice.model = DeviceModel.Ingenico_All;
                                }
                                if (dtoDevice.protocol == ProtocolType.none)
                                {
                                    dtoDevice.protocol = CommonClasses.Terminals.GetProtocolType(dtoDevice.model);
                                }

                                this.Add(dtoDevice.id, dtoDevice);
                                // Every loaded entry is also registered in Program.devices as a live
                                // Device; as in Add, an id loaded again replaces the earlier one.
                                Program.devices[dtoDevice.id] = new Device(dtoDevice);
                            }
                        }
                        Log.Information("Load devices > " + JsonConvert.SerializeObject(Program.devices));


                        // ret becomes true only after every entry is added. An exception partway
                        // keeps the entries added before it but returns false.
                        ret = true;
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Fatal(ex, "Unhandled exception");
                    }
                }
            }

            return ret;
        }

        public bool SaveConfig()
        {
            if (string.IsNullOrEmpty(fileConfig)) return false;

            try
            {
                // The directory is created only when the file does not exist yet. A bare file name
                // gives an empty directory, which is skipped.
                if (!File.Exists(fileConfig))
                {
                    string p = System.IO.Path.GetDirectoryName(fileConfig);
                    if (!string.IsNullOrEmpty(p) && !System.IO.Directory.Exists(p))
                    {
                        System.IO.Directory.CreateDirectory(p);
                    }
                }

                List<DeviceDTO> list = new List<DeviceDTO>();

                foreach (var device in POSTerminals)
                {
                    // connected is cleared on the stored DTOs themselves before writing, so the
                    // file records no live connection and the in-memory entries also read as
                    // disconnected afterwards.
                    device.Value.connected = false;
                    list.Add(device.Value);
                }
                // StringEnumConverter writes enum values such as model and protocol by name rather
                // than as numbers.
                string json = JsonConvert.SerializeObject(list, Formatting.None, new JsonSerializerSettings { Converters = new List<JsonConverter> { new StringEnumConverter() } });

                using (StreamWriter sw = new StreamWriter(fileConfig))
                {
                    sw.WriteLine(json);
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Fatal(e, "Unhandled exception");
                return false;
            }
            return true;
        }
        public DeviceDTO GetDevice(string device_id)
        {
            if (string.IsNullOrEmpty(device_id) || !this.POSTerminals.ContainsKey(device_id))
                return null;

            return POSTerminals[device_id];
        }
        public string RegisterDevice(DeviceDTO device)
        {
            // A null, empty or whitespace id is replaced on the passed DTO itself with a new GUID
            // string, which is also returned. An id that already exists replaces that entry.
            if (string.IsNullOrWhiteSpace(device.id))
            {
                var newDeviceGuid = Guid.NewGuid();
                device.id = newDeviceGuid.ToString();
            }


            this.Add(device.id, device);

            return device.id;
        }

        public void Add(string device_id, DeviceDTO config)
        {
            if (POSTerminals.ContainsKey(device_id))
                POSTerminals[device_id] = config;
            else
                POSTerminals.Add(device_id, config);
        }
        public bool Delete(string device_id)
        {
            // Returns true also when the id is not present. A null id makes ContainsKey throw,
            // which is caught and gives false.
            bool ret = true;
            lock (POSTerminals)
                try
                {
                    if (POSTerminals.ContainsKey(device_id))
                    {
                        POSTerminals.Remove(device_id);
                    }
                }
                catch (Exception ex)
                {
                    ret = false;
                    Serilog.Log.Fatal(ex, "Unhandled exception");
                }
            return ret;
        }
        /// <summary>
        /// An unknown id returns null.
        /// </summary>
        public DeviceDTO GetDeviceConfig(string device_id)
        {
            DeviceDTO config = null;
            if (device_id != null)
                POSTerminals.TryGetValue(device_id, out config);
            return config;
        }
        public bool SetDeviceConfig(DeviceDTO config)
        {
            // Only replaces an existing entry; an unknown id returns false and, unlike Add,
            // nothing is added.
            if (POSTerminals.ContainsKey(config.id))
            {
                POSTerminals[config.id] = config;
            }
            else
                return false;

            return true;
        }

        public DeviceDTO[] POSTerminalsInfo(string CodeRegistration = null)
        {
            // With a non-blank CodeRegistration, entries with a blank codeRegistation are always
            // included, and others only when their code contains the argument. For example, "12"
            // matches "A123" but not "1-2".
            return (string.IsNullOrWhiteSpace(CodeRegistration) ? POSTerminals.Select((cd) => cd.Value).ToList() : POSTerminals.Where((cd) => string.IsNullOrWhiteSpace(cd.Value.codeRegistation) || cd.Value.codeRegistation.Contains(CodeRegistration)).Select((cd) => cd.Value).ToList()).ToArray();
        }

    }
}
