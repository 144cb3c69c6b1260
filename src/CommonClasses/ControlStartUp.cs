using System;

namespace CommonClasses
{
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
}
