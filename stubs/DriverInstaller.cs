// Stand-in for the terminal driver download server and the Windows driver store: nothing can be
// downloaded or installed here, so every install reports failure.
using System.Threading.Tasks;
using Serilog;

namespace CommonClasses.Drivers
{
    public static class POSTerminals
    {
        public static Task<bool> DownloadAndInstallDeviceDriver(string vid, string pid, string architecture)
        {
            Log.Information($"Driver {vid}&{pid} ({architecture}) cannot be downloaded and installed here");
            return Task.FromResult(false);
        }
    }
}
