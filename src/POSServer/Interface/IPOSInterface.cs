namespace POSServer.Interface
{
    /// <summary>
    /// A terminal driver; POSInterfaceBase gives its commands.
    /// </summary>
    interface IPOSInterface
    {
    }
}
