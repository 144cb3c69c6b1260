using System;
using System.Globalization;

namespace CommonClasses
{
    /// <summary>
    /// Build version of the assembly, applied by the build file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class BuildVersionAttribute : Attribute
    {
        public string BuildVersion { get; }

        public BuildVersionAttribute(string buildVersion)
        {
            BuildVersion = buildVersion;
        }
    }

    /// <summary>
    /// Build time of the assembly (round-trip text), applied by the build file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class BuildTimeAttribute : Attribute
    {
        public DateTime BuildDateTime { get; }

        public BuildTimeAttribute(string buildTime)
        {
            BuildDateTime = DateTime.Parse(buildTime, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
    }

    /// <summary>
    /// Start-up checks of the process.
    /// </summary>
    public static class ControlStartUp
    {
        /// <summary>
        /// True when the process runs elevated (administrator on Windows, root elsewhere).
        /// </summary>
        public static bool IsAdministratorRun() => Environment.IsPrivilegedProcess;
    }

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
