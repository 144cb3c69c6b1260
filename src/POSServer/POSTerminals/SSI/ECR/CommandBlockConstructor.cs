using CommonClasses;

namespace POSServer.POSTerminals.SSI.ECR
{
    partial class CommandBlock
    {
        /// <summary>
        /// Hooks the driver's completion and message events, then connects; a failed connect is
        /// thrown as ServiceCommandsExceptions with the connect error.
        /// </summary>
        public CommandBlock(POSDriver posDriver, bool needReconnect = false)
        {
            _posDriver = posDriver;
            _needReconnect = needReconnect;
            lang = "ua";
            _posDriver.posApi.OnTrxComplete += OnTrxComplete;
            _posDriver.posApi.OnMsgReceived += OnMsgReceived;

            var connect = Connect();
            if (!connect.Success)
            {
                var error = (connect as Result<ErrorResponse>)?.GetData();
                throw new ServiceCommandsExceptions(error?.code ?? 9999, error?.description ?? connect.Error, error?.error);
            }
        }
    }
}
