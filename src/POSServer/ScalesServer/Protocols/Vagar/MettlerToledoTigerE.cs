using POSServer.ScalesServer.Exceptions;
using POSServer.ScalesServer.Interfaces;
using POSServer.ScalesServer.Schemas.Request;
using POSServer.ScalesServer.Schemas.Response;
using System;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using CommonClasses;
using CommonClasses.Devices;
using CommonClasses.ScalesServer.Devices;
using CommonClasses.ScalesServer.Devices.ConnectProperties;
using Newtonsoft.Json;

namespace POSServer.ScalesServer.Protocols.Vagar
{
    /// <summary>
    /// Driver for a scale reached only over RS-232. Each GetWeight opens the port, optionally sends
    /// a new unit price, asks for weight, parses the reply and closes the port again.
    /// </summary>
    internal class MettlerToledoTigerE : ScaleInterfaceBase, IDisposable
    {
        /// <summary>
        /// Last unit price sent to the scale. The set-price command goes out only when a request
        /// carries a different value, so a repeated price costs no extra bytes.
        /// </summary>
        private uint lastPrice;

        public override string LogFileName => "mtte";

        /// <summary>
        /// Field width in ASCII digits used both for outgoing prices and for the weight and total
        /// fields of the reply. The read size is three times this, 18 bytes.
        /// </summary>
        private int dataLenght = 6;

        public MettlerToledoTigerE(ScaleDeviceDTO deviceDTO) : base(deviceDTO)
        {
        }

        public MettlerToledoTigerE(ScaleDeviceDTO deviceDTO, DeviceManager DeviceManager) : this(deviceDTO)
        {
            this.DeviceManager = DeviceManager;
        }

        /// <summary>
        /// Открыть соединение с весами.
        /// </summary>
        /// <returns>True - соединение открыто, False - соединение не открыто.</returns>
        /// <exception cref="ScaleException">
        /// При ошибке, выкидывается исключение "ScaleException". В котором есть EvereReference на системное исключение и ErrorMessage как детализированный ответ.
        /// </exception>
        private bool Open()
        {
            if (DeviceManager?.IsConnected != true)
            {
                // Serial settings are applied before each open, also to a manager passed to the
                // constructor (ScalesService builds the shared ones without settings).
                DeviceManager ??= new DeviceManager(ScaleDevice?.Properties, null);

                switch (ScaleDevice?.Properties)
                {
                    case ScaleTCP param:
                        throw ExceptionExtension.GetServiceCommandException(ScaleStatuses.TypeOfConnectIsNotSupported, param.Mode.ToString() ?? "");

                    case ScaleRS232 _:
                        DeviceManager.SetParameter("BaudRate", 4800);
                        DeviceManager.SetParameter("Parity", Parity.Even);
                        DeviceManager.SetParameter("DataBits", 8);
                        DeviceManager.SetParameter("StopBits", StopBits.One);
                        // Read timeout in milliseconds; a reply slower than 3 s ends the read.
                        DeviceManager.SetParameter("ReadTimeout", 3000);
                        break;

                    default:
                        throw ExceptionExtension.GetServiceCommandException(ScaleStatuses.TypeOfConnectIsNotSupported, JsonConvert.SerializeObject(ScaleDevice?.Properties) ?? "");
                }
            }

            // An already open port is reused instead of reopened.
            if (DeviceManager.IsConnected)
            {
                return true;
            }

            Logger.Information($"Open device > {DeviceManager.GetConnectionPath()}");

            if (!DeviceManager.Open())
            {
                Logger.Information($"Error open device > {DeviceManager.Error}");

                return false;
            }

            return true;
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Отключиться от весов.
        /// </summary>
        /// <exception cref="ScaleException">
        /// При ошибке, выкидывается исключение "ScaleException", в котором есть EvereReference на системное исключение и ErrorMessage как детализированный ответ.
        /// </exception>
        public void Disconnect()
        {
            if(DeviceManager == null)
            {
                return;
            }

            if (DeviceManager.IsConnected)
            {
                Logger.Information("Closing COM port");

                DeviceManager?.Close();
            }
        }

        /// <summary>
        /// Бинарное представление команды.
        /// </summary>
        /// <param name="command">Команда.</param>
        /// <returns>Бинарное представление команды.</returns>
        private byte[] CommandToByte(Command command)
        {
            switch (command)
            {
                case Command.Tara:
                    return new byte[] { 0x00, 0x00, 0x01 };

                case Command.SetPrice:
                    return new byte[] { 0x00, 0x00, 0x02 };

                case Command.GetWeight:
                    return new byte[] { 0x00, 0x00, 0x03 };
            }

            return null;
        }

        /// <summary>
        /// Перевести Int32 в массив байтов.
        /// </summary>
        /// <param name="value">Значение.</param>
        /// <returns>Массив байтов.</returns>
        private byte[] IntToBytes(int value)
        {
            // Price goes out as zero-padded decimal ASCII, least significant digit first. Example:
            // 1234 becomes "001234", which is sent as '4','3','2','1','0','0'. A value with more
            // than six digits is not truncated and makes the packet longer.
            byte[] asciiDataFormated = System.Text.Encoding.ASCII.GetBytes(value.ToString(string.Format("D{0}", dataLenght)));

            Array.Reverse(asciiDataFormated);

            return asciiDataFormated;
        }

        /// <summary>
        /// Получить часть массива.
        /// </summary>
        /// <param name="packet">Массив.</param>
        /// <param name="offset">Отступ с которого необходимо вырезать часть массива.</param>
        /// <param name="lenght">Длинна нужной части.</param>
        /// <returns>Массив который состоит из части исходного массива.</returns>
        private byte[] GetDataFromPacket(byte[] packet, int offset, int lenght)
        {
            // Caller must ensure offset + lenght fits in packet, or Array.Copy throws; that
            // exception is caught in GetWeight and returned as an error result.
            byte[] data = new byte[lenght];
            /*
             * require: sizeof(specific_data)>=lenght;
             */
            Array.Copy(packet, offset, data, 0, lenght);

            Logger.Information($"GetDataFromPacket > {BitConverter.ToString(data)}");

            // Fields arrive least significant digit first, so they are reversed before parsing,
            // mirroring IntToBytes(int).
            Array.Reverse(data);

            Logger.Information($"GetDataFromPacket reverse > {BitConverter.ToString(data)}");

            return data;
        }

        /// <summary>
        /// Конвертируем Int в массив байтов.
        /// </summary>
        /// <param name="value">Число которое нужно конвертировать в массив байтов.</param>
        /// <param name="lenght">Длинна выходного массива.</param>
        /// <returns>Массив байтов.</returns>
        private byte[] IntToBytes(int value, int lenght)
        {
            byte[] bytes = new byte[lenght];
            for (int i = 0; i < lenght; i++)
            {
                bytes[lenght - i - 1] = (byte)(value & 0xFF);
                value >>= 8;
            }
            return bytes;
        }

        /// <summary>
        /// Получить вес на весах.
        /// </summary>
        /// <param name="request">Параметры запроса</param>
        /// <exception cref="ScaleException">При ошибке, выкидывается исключение "ScaleException". В котором есть EvereReference на системное исключение и ErrorMessage как детализированный ответ.</exception>
        /// <returns>Возвращает вес или бросает исключение.</returns>
        public override Result GetWeight(WeightRequest request = null)
        {
            Logger.Information("Call GetWeight");

            WeightResponse result = new WeightResponse();
            Result res = Result.Ok();
            byte[] packet = new byte[] {};

            if (request != null)
            {
                // The cached price is updated only after the write, so if sending fails the next
                // call with the same price sends it again.
                if(request?.Price != lastPrice)
                {
                    byte[] cmdSetPrice = CommandToByte(Command.SetPrice);
                        if (cmdSetPrice != null)
                    {
                        // When a price is sent, the packet is set-price, then six price digits,
                        // then the get-weight command, all in one write.
                        packet = cmdSetPrice.Concat(IntToBytes((int)request.Price)).ToArray();
                    }
                }
            }

            byte[] cmdGetWeight = CommandToByte(Command.GetWeight);
            // Unreachable for the commands defined here; it would return an empty Ok with no data.
            if (cmdGetWeight == null)
            {
                return res;
            }
            packet = packet.Concat(cmdGetWeight).ToArray();

            Logger.Information($"Command > {BitConverter.ToString(packet)}");

            try
            {
                // On open failure the error details come from DeviceManager.Exception rather than
                // from a thrown exception.
                if (!Open())
                {
                    var data = DeviceManager.Exception.AdditionalData();

                    res = Result.Fail(new ErrorResponse()
                    {
                        success = false,
                        code = data.ErrorCode,
                        error = data.ErrorMessage ?? string.Empty
                    });

                    return res;
                }

                Logger.Information($"Write data > {BitConverter.ToString(packet)}");
                // Stale bytes are flushed so the reply read next belongs to this command.
                DeviceManager.ClearStream();
                DeviceManager.WriteData(packet);
                lastPrice = request?.Price ?? lastPrice;

                // Fixed one-second wait to let the scale assemble its full reply before reading.
                Thread.Sleep(1000);

                byte[] recievedData = DeviceManager.ReadData(3 * dataLenght);

                if (recievedData != null && recievedData.Length > 0)
                {
                    Logger.Information($"Read data > {BitConverter.ToString(recievedData)}");

                    // An 18-byte reply has a six-digit price; any other length is treated as a
                    // five-digit price, so the total starts at byte 11 instead of 12.
                    int priceLength = (recievedData.Length == 3 * dataLenght ? dataLenght : 5);

                    /*
                     * There is RFID card NATAG216 connected. For it normal operations we should send some packages to it (fulfilling the role of radioreader).
                     * The answer to the scales contains ASCII from 0 to 9 and the numbers lesser than 47 which stand for non-digital characters and
                     * spoil the df result.
                    */
                    if (recievedData[0] <= 47)
                    {
                        // OR with 0x30 maps each control value 0–9 onto ASCII '0'–'9'; this is
                        // applied only when the first byte looks non-digit.
                        recievedData = recievedData.Select(b => (byte)(b | 0x30)).ToArray();
                    }

                    byte[] weight = GetDataFromPacket(recievedData, 0, dataLenght);
                    string weightStr = System.Text.Encoding.ASCII.GetString(weight);

                    Logger.Information($"Weight > {weightStr}");

                    // Unparseable fields become 0 instead of failing, so a garbled reply still
                    // returns success with zeros.
                    result.Weight = int.TryParse(weightStr, out int weightValue) ? weightValue : 0;

                    byte[] price = GetDataFromPacket(recievedData, dataLenght, priceLength);
                    string priceStr = System.Text.Encoding.ASCII.GetString(price);

                    Logger.Information($"Price > {priceStr}");

                    result.Price = uint.TryParse(priceStr, out uint priceValue) ? priceValue : 0;

                    byte[] totalAmount = GetDataFromPacket(recievedData, dataLenght + priceLength, dataLenght);
                    string totalAmountStr = System.Text.Encoding.ASCII.GetString(totalAmount);

                    Logger.Information($"Amount > {totalAmountStr}");

                    result.Amount = uint.TryParse(totalAmountStr, out uint totalAmountValue) ? totalAmountValue : 0;
                }

                // Success is returned even when nothing was read; in that case the response
                // carries a WeightResponse with default values.
                res = Result.Ok(new Schemas.Response.BaseResponseDTO()
                {
                    Success = true,
                    Result = result
                });
            }
            catch (System.Exception e)
            {
                Logger.Fatal($"Fatal error > {e.Message}", e);

                var data = e.AdditionalData();

                res = Result.Fail(new ErrorResponse
                {
                    success = false,
                    code = data.ErrorCode,
                    error = data.ErrorMessage ?? string.Empty
                });
            }

            // The port is closed after every call, whether it succeeded or failed, so each request
            // opens the port afresh.
            Disconnect();

            return res;
        }
    }
}
