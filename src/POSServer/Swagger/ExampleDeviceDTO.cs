/*
 * Supplies a Swagger example of type string: a DeviceDTO serialized to JSON, describing a device
 * on serial port 6 at 115200 baud.
 */
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Filters;

namespace POSServer.Swagger
{
    public class ExampleDeviceDTO : IExamplesProvider<string>
    {
        public string GetExamples()
        {
            // Serialized with Newtonsoft.Json defaults, so the example keys follow DeviceDTO's own
            // serialization names.
            return JsonConvert.SerializeObject(new DeviceDTO
            {
                name = "Example Merchant",
                type = DeviceType.privatbank,
                model = DeviceModel.Ingenico_All,
                protocol = ProtocolType.PrivatJSON,
                properties = new RS232ConnectPropertiesPOS
                {
                    Port = 6,
                    Baudrate = 115200,
                    MerchantId = "4"
                },
                verifyPaymentSystem = true
            });
        }
    }
}
