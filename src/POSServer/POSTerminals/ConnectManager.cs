/*
 * Runs request/response exchanges with a payment terminal over a serial or TCP transport, chosen
 * from the device settings. A command string is sent ASCII-encoded and null-terminated; the
 * manager then waits a fixed delay and reads chunks until one ends with a null byte, returning
 * every byte received. GetResponse turns such bytes into a RootObject, and the optional ping uses
 * it to check the terminal before each real command. After Dispose the transport is gone and
 * ExecuteCommand refuses to run.
 */
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses;
using Newtonsoft.Json;
using POSServer.Interface;
using Serilog;
using System;
using System.IO;
using System.Reflection.Emit;
using System.Text;
using System.Threading;

namespace POSServer.POSTerminals
{
    class ConnectManager : IDisposable
    {
        private BaseClient client;
        /// <summary>
        /// Pause in milliseconds between sending a command and starting to read. A value of 0 or
        /// less skips the pause.
        /// </summary>
        public int delayRunNextCommand = 3000;
        private bool pingBeforeCommand = false;

        public ConnectManager(DeviceDTO deviceDTO, int readTimeOut, bool pingDeviceBeforeCommand = false)
        {
            Log.Information("Start initialization manager");
            this.pingBeforeCommand = pingDeviceBeforeCommand;
            // Both serial settings types share one transport class. readTimeOut only reaches
            // serial transports, while TCP uses its own fixed timeouts.
            switch (deviceDTO.properties)
            {
                case TCPConnectPropertiesPOS:
                    client = new ClientTCP(deviceDTO);
                    break;
                case RS232ConnectPropertiesPOS:
                    client = new ClientRS232(deviceDTO, readTimeOut);
                    break;
                case LinuxRS232ConnectPropertiesPOS:
                    client = new ClientRS232(deviceDTO, readTimeOut);
                    break;
                default:
                    throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.ArgumentError, JsonConvert.SerializeObject(deviceDTO));
            }
            Log.Information("Manager is created");
        }

        public void Dispose()
        {
            if (client is not null)
            {
                // Closes the transport's port or socket and drops the reference.
                (client as IDisposable)?.Dispose();
                client = null;
            }
            Log.Information("Manager disposed");
        }

        /// <summary>
        /// Decodes the bytes as ASCII and deserializes them. Malformed JSON becomes a
        /// JsonFormatError that carries the text, and every failure leaves as
        /// ServiceCommandsExceptions. The result is null when the text deserializes to nothing,
        /// such as the literal null.
        /// </summary>
        public RootObject GetResponse(byte[] responseData)
        {
            RootObject rootObject = null;
            try
            {
                string json = System.Text.Encoding.ASCII.GetString(responseData);
                try
                {
                    rootObject = JsonConvert.DeserializeObject<RootObject>(json);
                }
                catch (JsonReaderException)
                {
                    throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.JsonFormatError, json);
                }
                catch (Exception ex)
                {
                    throw new ServiceCommandsExceptions(ex);
                }
            }
            catch (Exception ex)
            {
                throw new ServiceCommandsExceptions(ex);
            }
            return rootObject;
        }

        /// <summary>
        /// Returns true only when the terminal answers PingDevice with error set to false.
        /// Transport and parse failures arrive as ServiceCommandsExceptions and quietly give false;
        /// any other exception is logged and also gives false.
        /// </summary>
        private bool ServicePing()
        {
            Log.Information("Start service ping");
            bool result = false;
            try
            {
                // The command already ends with a null byte, so ExecuteCommandOnTerminal adds
                // none.
                RootObject rootObject = GetResponse(ExecuteCommandOnTerminal("\0{\"method\":\"PingDevice\",\"step\":0}\0"));
                if (rootObject != null)
                {
                    result = !rootObject.error;
                }
            }
            catch (ServiceCommandsExceptions)
            {
                ;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex.Message ?? "");
            }
            return result;
        }

        private byte[] ExecuteCommandOnTerminal(string cmd)
        {
            Log.Information("Start running command on terminal");
            // Each Read takes up to 10 KB. Longer replies arrive over several passes of the loop
            // and are gathered in the memory stream.
            Byte[] data = new Byte[1024 * 10];
            int count;

            using (MemoryStream stream = new MemoryStream())
            {
                //посылаем запрос
                Byte[] dataOut = System.Text.Encoding.ASCII.GetBytes(cmd + (cmd.EndsWith("\0") ? "" : "\0"));
                Log.Information("Write data > \"" + System.Text.Encoding.ASCII.GetString(dataOut) + "\"");                 
                try
                {
                    client.Write(dataOut, 0, dataOut.Length);
                    
                }
                catch (Exception ex)
                {
                    throw new ServiceCommandsExceptions(ex);
                }
                // The pause runs after the write and before any read, and it blocks the calling
                // thread, for 3 s by default.
                if(delayRunNextCommand > 0)
                {
                    Thread.Sleep(delayRunNextCommand);
                }
                //ждем ответ
                Log.Information("Start read data from terminal");
                bool waitingForReply = true;
                // Loops until a chunk ends in a null byte; a Read returning 0 (the terminal closed
                // the connection) ends it too, and a timeout exception breaks it.
                while(waitingForReply)
                {
                    try
                    {
                        count = client.Read(data, 0, data.Length);
                        if (count > 0)
                        {
                            stream.Write(data, 0, count);
                            // Only the last byte of each chunk is checked. A reply split as
                            // "{...}" and then "\0" takes two passes, while a null byte in the
                            // middle of a chunk does not end the wait. The returned bytes include
                            // the terminator.
                            if (data[count - 1] == '\0')
                            {
                                waitingForReply = false;
                            }
                            Log.Information("Data > HEX : " + BitConverter.ToString(data, 0, count));
                        }
                        else
                        {
                            waitingForReply = false;
                        }
                    }
                    catch(Exception ex)
                    {
                        Log.Fatal(ex, "Unhandled exception");
                        throw new ServiceCommandsExceptions(ex);
                    }
                }
                return stream.ToArray();

            
            }
        }
        
        /// <summary>
        /// The order of checks matters. A disposed manager is refused first. Then, if pinging is
        /// enabled, a full ping round trip (with its own delay) must succeed, or DeviceNotFound is
        /// thrown. Only after that is the command itself sent.
        /// </summary>
        public byte[] ExecuteCommand(string cmd)
        {
            if (client is null)
            {
                throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.DeviceManagerIsNotInitialized);
            }
            if (pingBeforeCommand && !ServicePing())
            {
                throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.DeviceNotFound);
            }
            return ExecuteCommandOnTerminal(cmd);
        }
    }

}
