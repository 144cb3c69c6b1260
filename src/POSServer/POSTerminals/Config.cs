using Newtonsoft.Json;
using System;

namespace POSServer.POSTerminals
{
    class Config
    {
        private bool isPortStringValue = false;

        public object serialPort {
            get
            {
                // The flag follows the last value set, so the getter returns a uint or a string.
                if (isPortStringValue)
                {
                    return strSerialPort;
                }

                return uintSerialPort;
            }
            set
            {
                // A uint, int or long (a Json-parsed integer) counts as a number; anything else is
                // stored as a string, and a null value as a null string.
                if (value is uint || value is int || value is long)
                {
                    uint valUInt = Convert.ToUInt32(value);
                    isPortStringValue = false;
                    uintSerialPort = valUInt;
                    return;
                }

                isPortStringValue = true;
                strSerialPort = (string)value;
            }
        }
        public string mode = "commopenauto";
        public uint portIP = 3000;
        private uint uintSerialPort = 1;
        private string strSerialPort = String.Empty;
        public string ip = "127.0.0.1";
        public uint baudrate = 115200;
    }
}
