// Stand-in for the Linux wrapper of the vendor library libcBPOSLib.so (Ingenico BPOS1), which
// cannot be had here: the driver object IngenicoBPOS drives late-bound, with the terminal kept
// in-process.
namespace POSServer.POSTerminals.Ingenico_linux
{
    public class CBPOSClient
    {
        public CBPOSClient(string libraryPath)
        {
            LibraryPath = libraryPath;
        }

        public string LibraryPath { get; }
        public int initializeStatus { get; } = 0;
        public string LibraryVersion { get; } = "stand-in 1.0";

        public void SetErrorLang(byte lang) { }

        public void useLogging(byte level, string path) { }
    }
}
