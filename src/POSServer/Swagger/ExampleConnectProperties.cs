/*
 * Supplies the Swagger example for POSConnectPropertiesBase as a TCP variant with a host, a port
 * and an empty merchant id.
 */
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Swashbuckle.AspNetCore.Filters;

namespace POSServer.Swagger
{
    public class ExampleConnectProperties : IExamplesProvider<POSConnectPropertiesBase>
    {
        public POSConnectPropertiesBase GetExamples()
        {
            return new TCPConnectPropertiesPOS 
            { 
                Host = "192.168.0.54", 
                Port = 2000, 
                MerchantId = ""
            };
        }
    }
}
