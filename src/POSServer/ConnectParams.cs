/*
 * Replaces a device's connection properties using a JSON element whose "mode" field picks the
 * concrete properties type. The element is re-serialized to text and deserialized with Newtonsoft
 * into TCP, RS232 or Linux serial properties. On any failure the previous properties are put back,
 * and the return value tells whether new properties took effect.
 */
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Text.Json;

namespace POSServer
{
    static class ConnectParams
    {
        public static bool SetConnectParams(DeviceDTO deviceDTO, JsonElement connectParams)
        {
            bool connectParamCorrect = false;
            // backup connect Params propertis

            POSConnectPropertiesBase backupProperties = deviceDTO.properties;


            // Cleared first so the null check below can tell whether a case assigned new
            // properties. A missing or unknown mode leaves it null, and a non-string "mode" makes
            // GetString throw into the catch.
            deviceDTO.properties = null;

            try
            {
                if (connectParams.TryGetProperty("mode", out JsonElement cMode)
                   && Enum.TryParse(cMode.GetString(), out CommonClasses.ConnectType mode))
                {
                    switch (mode)
                    {
                        case ConnectType.tcp:
                            deviceDTO.properties = JsonConvert.DeserializeObject<TCPConnectPropertiesPOS>(connectParams.ToString());
                            break;
                        case ConnectType.rs232:
                            deviceDTO.properties = JsonConvert.DeserializeObject<RS232ConnectPropertiesPOS>(connectParams.ToString());
                            break;
                        case ConnectType.serial:
                            deviceDTO.properties = JsonConvert.DeserializeObject<LinuxRS232ConnectPropertiesPOS>(connectParams.ToString());
                            break;
                    }
                }

                if (deviceDTO.properties == null)
                {
                    deviceDTO.properties = backupProperties;
                }
                else
                {
                    connectParamCorrect = true;
                }

            }
            catch (Exception e)
            {
                Log.Fatal(e.Message ?? "");
                deviceDTO.properties = backupProperties;
            }

            return connectParamCorrect;
        }


    }
}
