/*
 * Maps the runtime's OperatingSystem platform value onto the program's own typeOS enum as an
 * extension method, which ProgramSettings calls with Environment.OSVersion.
 */
using System;

namespace CommonClasses
{
    static class EnvironmentExtended
    {
        public static typeOS GetTypeOS(this OperatingSystem operatingSystem)
        {
            var _typeOS = typeOS.unknown;

            try
            {

                // Platforms not listed keep the default unknown; a null receiver throws on this
                // property access, the catch logs it at fatal level, and unknown is still
                // returned.
                switch (operatingSystem.Platform)
                {
                    case System.PlatformID.Win32S:
                    case System.PlatformID.Win32Windows:
                    case System.PlatformID.Win32NT:
                        _typeOS = typeOS.win;
                        break;

                    case System.PlatformID.Unix:
                        _typeOS = typeOS.linux;
                        break;

                    case System.PlatformID.MacOSX:
                        _typeOS = typeOS.mac;
                        break;

                };

            }
            catch (Exception ex)
            {
                Serilog.Log.Fatal("GetTypeOS.Exception > " + ex.Message);
            }

            return _typeOS;
        }
    }
}
