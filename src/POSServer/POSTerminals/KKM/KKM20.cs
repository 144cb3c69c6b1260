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
        private readonly SocketDeviceClients socketDeviceClients;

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
        /// connection; otherwise the server connects to it. The list is looked up at each
        /// operation, so a terminal that dials in later is used too.
        /// </summary>
        public KKM20(DeviceDTO deviceDTO, SocketDeviceClients socketDeviceClients, string pathToLogs) : this(deviceDTO, pathToLogs)
        {
            this.socketDeviceClients = socketDeviceClients;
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

        /// <summary>
        /// The connection of a dialled-in terminal at the device's host, or null.
        /// </summary>
        private TcpClient DialledIn()
        {
            if (client != null || socketDeviceClients == null)
                return client;
            var host = (deviceDTO?.properties as TCPConnectPropertiesPOS)?.Host;
            lock (socketDeviceClients.objDevice)
                return socketDeviceClients.SocketDevices.FirstOrDefault(d => d.IP == host && d.Client?.Connected == true)?.Client;
        }

        private Result Run(OperationType operation, Parameters parameters = null)
        {
            Logger.Information($"Start run command \"{operation}\"");
            var dialledIn = DialledIn();
            using (parameters)
            using (var command = dialledIn != null ? new CommandBlock(deviceDTO, dialledIn, false, Logger) : new CommandBlock(deviceDTO, true, Logger))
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
            return Operation(OperationType.Purchase, TransactionType.sale, parameters);
        }

        public override BaseResponseDTO Refund(PerformVoidDTO value)
        {
            var parameters = Merchant(value.merchant_id);
            parameters.SetParameter(TAG.Amount, value.amount);
            parameters.SetParameter(TAG.RRN, value.rrn);
            return Operation(OperationType.Refund, TransactionType.refund, parameters);
        }

        public override BaseResponseDTO Void(PerformVoidDTO value)
        {
            var parameters = Merchant(value.merchant_id);
            parameters.SetParameter(TAG.InvoiceNum, value.invoicenum ?? string.Empty);
            return Operation(OperationType.Void, TransactionType.void_transaction, parameters);
        }

        public override BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            return Operation(OperationType.BatchTotals, TransactionType.query, Merchant(merchant_id));
        }

        /// <summary>
        /// The terminal prints its journal; the operation ends at its ACK.
        /// </summary>
        public override BaseResponseDTO PrintBatchJournal(string merchant_id = "")
        {
            return Operation(OperationType.PrintBatchJournal, TransactionType.query, Merchant(merchant_id));
        }

        public override BaseResponseDTO Settlement(string merchant_id = "")
        {
            return Operation(OperationType.Settlement, TransactionType.settlement, Merchant(merchant_id));
        }
    }
}
