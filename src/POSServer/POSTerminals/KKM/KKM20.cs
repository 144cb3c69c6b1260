using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using POSServer.Interface;

namespace POSServer.POSTerminals.KKM
{
    /// <summary>
    /// KKM 2.0/3.0 terminal: each operation is one session of the command block, over the
    /// terminal's own link (TCP, serial) or over the connection a terminal opened to the socket
    /// server.
    /// </summary>
    internal class KKM20 : POSInterfaceBase
    {
        private readonly DeviceDTO deviceDTO;
        private readonly TcpClient client;

        public override string LogFileName => "kkm";

        static KKM20()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public KKM20(DeviceDTO deviceDTO, string pathToLogs)
        {
            this.deviceDTO = deviceDTO;
            id = deviceDTO?.id ?? string.Empty;
        }

        /// <summary>
        /// A terminal whose host has dialled in to the socket server is reached over that
        /// connection; otherwise the server connects to it.
        /// </summary>
        public KKM20(DeviceDTO deviceDTO, SocketDeviceClients socketDeviceClients, string pathToLogs) : this(deviceDTO, pathToLogs)
        {
            var host = (deviceDTO?.properties as TCPConnectPropertiesPOS)?.Host;
            lock (socketDeviceClients.objDevice)
                client = socketDeviceClients.SocketDevices.FirstOrDefault(d => d.IP == host && d.Client?.Connected == true)?.Client;
        }

        /// <summary>
        /// A terminal that has just dialled in.
        /// </summary>
        public KKM20(SocketDeviceClients.SocketDevice socketDevice, string pathToLogs)
            : this(new DeviceDTO
            {
                id = string.Empty,
                protocol = socketDevice.ProtocolType,
                properties = new TCPConnectPropertiesPOS { Host = socketDevice.IP, Port = (uint)socketDevice.Port }
            }, pathToLogs)
        {
            client = socketDevice.Client;
        }

        private Result Run(OperationType operation, Parameters parameters = null)
        {
            Logger.Information($"Start run command \"{operation}\"");
            using (parameters)
            using (var command = client != null ? new CommandBlock(deviceDTO, client, false, Logger) : new CommandBlock(deviceDTO, true, Logger))
                return command.RunCommand(operation, parameters);
        }

        private BaseResponseDTO Operation(OperationType operation, TransactionType transactionType, Parameters parameters = null)
        {
            var response = Run(operation, parameters).ToBaseResponseDTO();
            if (response.result != null)
                response.result.txn_type = (byte)transactionType;
            return response;
        }

        private static Parameters Merchant(string merchant_id)
        {
            var parameters = new Parameters();
            if (!string.IsNullOrWhiteSpace(merchant_id))
                parameters.SetParameter(TAG.MerchantId, merchant_id);
            return parameters;
        }

        public override Result GetTerminalInfo()
        {
            return Run(OperationType.TerminalInfo);
        }

        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            var parameters = Merchant(value.merchant_id);
            parameters.SetParameter(TAG.Amount, value.amount);
            return Operation(OperationType.Purchase, TransactionType.Purchase, parameters);
        }

        public override BaseResponseDTO Refund(PerformVoidDTO value)
        {
            var parameters = Merchant(value.merchant_id);
            parameters.SetParameter(TAG.Amount, value.amount);
            parameters.SetParameter(TAG.RRN, value.rrn);
            return Operation(OperationType.Refund, TransactionType.Refund, parameters);
        }

        public override BaseResponseDTO Void(PerformVoidDTO value)
        {
            var parameters = Merchant(value.merchant_id);
            parameters.SetParameter(TAG.InvoiceNum, value.invoicenum ?? string.Empty);
            return Operation(OperationType.Void, TransactionType.CashWithdrawal, parameters);
        }

        public override BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            return Operation(OperationType.BatchTotals, TransactionType.GetInfo, Merchant(merchant_id));
        }

        public override BaseResponseDTO Settlement(string merchant_id = "")
        {
            return Operation(OperationType.Settlement, TransactionType.DayClose, Merchant(merchant_id));
        }
    }
}
