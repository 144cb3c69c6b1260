/*
 * Declares the start-up setting keys for application identity, platform, driver installs and
 * working folders; values run from 0 to 16 in declared order.
 */
namespace CommonClasses.Consts
{
    /// <summary>
    /// Keys of ProgramSettings.Consts.
    /// </summary>
    public enum TypeConst
    {
        appName,
        appVersion,
        appBuild,
        appLang,
        pathApp,
        typeOS,
        architecture,
        levelStartUp,
        installProtocolDriver,
        installPOSTerminalDriver,
        pathConfig,
        pathLogs,
        pathLangs,
        pathBackup,
        pathUpdate,
        pathReports,
        pathDB,
    }
}
