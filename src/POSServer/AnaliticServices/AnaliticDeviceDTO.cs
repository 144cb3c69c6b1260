/*
 * Extends a device record into the flat shape used for analytics events. GetTerminalInfo copies
 * the identity, model and protocol as strings and picks a bank name. It labels the connection type
 * from the runtime type of the device's connection properties, and passes the isDelete flag
 * straight through to is_deleted.
 */
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;

namespace POSServer.AnaliticServices
{
    static class AnaliticDeviceDTO
    {
        public static DeviceDTOExtended GetTerminalInfo(this DeviceDTO deviceDTO, bool isDelete = false)
        {
            DeviceDTOExtended info = new DeviceDTOExtended() {
                device_id = deviceDTO.id,
                name = deviceDTO.name,
                model = deviceDTO.model.ToString(),
                bank_name = (deviceDTO.type != DeviceType.none) ? deviceDTO.type.ToString() : string.IsNullOrWhiteSpace(deviceDTO.BankName) ? "N/A" : deviceDTO.BankName,
                protocol = deviceDTO.protocol.ToString(),
                @params = deviceDTO.properties,
                is_deleted = isDelete,
            };

            // Matched on runtime type, and both serial property types map to the same label. A
            // null value or any other type falls through to "unknown".
            switch (deviceDTO.properties)
            {
                case TCPConnectPropertiesPOS _:
                    info.connection_type = "LAN/WiFi";
                    break;
                case RS232ConnectPropertiesPOS _:
                    info.connection_type = "USB/COM";
                    break;
                case LinuxRS232ConnectPropertiesPOS _:
                    info.connection_type = "USB/COM";
                    break;
                default:
                    info.connection_type = "unknown";
                    break;
            }

            return info;
        }
    }

    public class DeviceDTOExtended
    {
        public string device_id;
        public string name;
        public string model;
        public string bank_name;
        public string protocol;
        public object @params;
        public bool is_deleted;
        public string connection_type = "unknown";
    }
}
