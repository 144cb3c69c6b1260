namespace POSServer.POSTerminals
{
    partial class IngenicoBPOS : POSInterfaceBase
    {
    }
}
