/*
 * Reads one raw reply from a scale over a serial port. GetWeight takes the device's RS232
 * settings, opens the matching COM port and sends a one-byte request. If the scale answers with an
 * ACK, it sends a second byte and reads the reply. The reply is returned as hyphen-separated hex
 * text, not as a parsed weight. A device whose properties are not RS232 gets a
 * ProtocolIsNotSupported failure before any port is opened.
 */
using CommonClasses;
using POSServer.ScalesServer.Interfaces;
using POSServer.ScalesServer.Protocols.Vagar;
using POSServer.ScalesServer.Schemas.Request;
using POSServer.ScalesServer.Schemas.Response;
using System;
using System.ComponentModel;
using System.IO;
using System.Timers;
using CommonClasses.ScalesServer.Devices.ConnectProperties;
using CommonClasses.Devices;
using CommonClasses.Devices.Transport;
using CommonClasses.ScalesServer.Devices;
using POSServer.Interface;

namespace POSServer.ScalesServer.Protocols.Vagar
{
    internal class CasAp : ScaleInterfaceBase
    {
        private string lang = "ua";
        public CasAp(ScaleDeviceDTO deviceDTO) : base(deviceDTO)
        {
        }

        public override Result GetWeight(WeightRequest request = null)
        {
            var scaleProperties = this.ScaleDevice?.Properties as ScaleRS232;
            Result response = Result.Ok();
            if (scaleProperties == null) return  Result.Fail(new ErrorResponse() {
                success = false,
                code = TerminalStatuses.ProtocolIsNotSupported.Code(),
                description = TerminalStatuses.ProtocolIsNotSupported.Description(lang) ?? "",
                error = TerminalStatuses.ProtocolIsNotSupported.DescriptionAdditional(lang)
            });

            // The port name is built from the configured number, so port 3 opens "COM3". The using
            // block closes the transport on every path, including a throw from Read or Write.
            using (RS232Transport transport = new RS232Transport(string.Format("COM{0}", scaleProperties.port), (int)scaleProperties.baudrate, 12000, null))
            {
                transport.Open();
                MemoryStream operation = new MemoryStream();

                operation.WriteByte(0x05);
                transport.Write(operation.ToArray());

                var res = transport.Read(1, 3);
                // If there is no reply, or the first byte is not 0x06, response stays the empty Ok
                // set above, so the caller gets success with no value.
                if (res != null && res.Length > 0)
                {
                    if (res[0] == 0x06) //ACK
                    {
                        transport.Write(new byte[1] { 17 });
                        res = transport.Read(16, 3);
                        // The 16 raw bytes become text such as "30-2E-35" for bytes 0x30, 0x2E and
                        // 0x35. No weight is parsed here.
                        response = Result.Ok(  BitConverter.ToString(res));
                    }
                }
            }
            return response;
        }
    }
}
