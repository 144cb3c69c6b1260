namespace POSServer.AnaliticServices
{
    /// <summary>
    /// Values of the {EventType} property the analytics sink picks events by.
    /// </summary>
    public enum AnalyticEvents
    {
        App_start,
        App_stop,
        Client_info,
        Devices,
    }
}
