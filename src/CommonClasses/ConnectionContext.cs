namespace CommonClasses
{
    /// <summary>
    /// Per-request connection data for the log; each async flow keeps its own values.
    /// </summary>
    public static class ConnectionContext
    {
        private static readonly System.Threading.AsyncLocal<string> connectionId = new System.Threading.AsyncLocal<string>();
        private static readonly System.Threading.AsyncLocal<string> deviceId = new System.Threading.AsyncLocal<string>();

        public static string ConnectionId { get => connectionId.Value; set => connectionId.Value = value; }
        public static string DeviceId { get => deviceId.Value; set => deviceId.Value = value; }
    }
}
