/*
 * Fills a Const dictionary keyed by TypeConst with startup settings: the assembly name, a trimmed
 * version, the build time and the assembly folder, then the OS type and architecture, then values
 * taken from command-line switches. Any path not given on the command line defaults to a subfolder
 * of the assembly folder. verifyPath then checks each folder through the DirectoryExists extension
 * and writes a fatal log entry when it reports false. Both constructors run this same setup; the
 * parameterless one passes no arguments.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using CommonClasses.ClassesExtension;
using CommonClasses.Consts;

namespace CommonClasses
{
    public class ProgramSettings
    {
        /// <summary>
        /// Filled entirely during construction by setConstants; other code reads settings from it
        /// by TypeConst key.
        /// </summary>
        public Const<TypeConst, object> Consts = new Const<TypeConst, object>();

        public ProgramSettings()
        {
            setConstants(new string[]{});
        }

        public ProgramSettings(string[] cmdParams)
        {
            setConstants(cmdParams);
        }

        private void setConstants(string[] cmdParams)
        {
            var assembly = Assembly.GetExecutingAssembly();

            var appVersion = assembly.GetCustomAttribute<BuildVersionAttribute>()?.BuildVersion;

            try
            {
                var _version = new Version(appVersion);
                appVersion = string.Format("{0}.{1}.{2}", _version.Major, _version.Minor, _version.Build);
            }
            catch (ArgumentException ex)
            {
                Serilog.Log.Fatal("ArgumentException > " + ex.Message);
            }
            catch (FormatException ex)
            {
                Serilog.Log.Fatal("FormatException > " + ex.Message);
            }
            catch (OverflowException ex)
            {
                Serilog.Log.Fatal("OverflowException > " + ex.Message);
            }
            catch (Exception ex)
            {
                Serilog.Log.Fatal("Exception > " + ex.Message);
            }

            // Null when the build-time attribute is absent; otherwise the date is formatted with
            // the current culture.
            var appBuild = assembly.GetCustomAttribute<BuildTimeAttribute>()?.BuildDateTime.ToString();

            this.Consts[TypeConst.appName] = assembly.GetName().Name;
            this.Consts[TypeConst.appVersion] = appVersion;
            this.Consts[TypeConst.appBuild] = appBuild;
            // This assembly folder is the base for every default path assigned below.
            this.Consts[TypeConst.pathApp] = Path.GetDirectoryName(assembly.Location);

            this.Consts[TypeConst.typeOS] = EnvironmentExtended.GetTypeOS(Environment.OSVersion);
            this.Consts[TypeConst.architecture] = RuntimeInformation.OSArchitecture;

            //загальні параметри
            this.Consts[TypeConst.levelStartUp] = LevelStartUp.None;
            this.Consts[TypeConst.installProtocolDriver] = false;

            // Switches match exactly and case-sensitively, and unknown arguments are skipped. A
            // value switch takes the next token and jumps past it, even when that token is another
            // switch, so ["--config","--protocol"] sets pathConfig to "--protocol". A value switch
            // in last position is ignored, and a repeated switch keeps its last value.
            int argsCount = cmdParams.Length;
            for (int i = 0; i < argsCount; i++)
            {
                string arg = cmdParams[i];
                switch (arg)
                {
                    case "--config":
                        if (i < argsCount - 1)
                        {
                            this.Consts[TypeConst.pathConfig] = cmdParams[i + 1];
                            i++;
                        }
                        break;

                    case "--logs":
                        if (i < argsCount - 1)
                        {
                            this.Consts[TypeConst.pathLogs] = cmdParams[i + 1];
                            i++;
                        }
                        break;

                    case "--langs":
                        if (i < argsCount - 1)
                        {
                            this.Consts[TypeConst.pathLangs] = cmdParams[i + 1];
                            i++;
                        }
                        break;

                    case "--backup":
                        if (i < argsCount - 1)
                        {
                            this.Consts[TypeConst.pathBackup] = cmdParams[i + 1];
                            i++;
                        }
                        break;                    

                    case "--update":
                        if (i < argsCount - 1)
                        {
                            this.Consts[TypeConst.pathUpdate] = cmdParams[i + 1];
                            i++;
                        }
                        break;                    

                    case "--reports":
                        if (i < argsCount - 1)
                        {
                            this.Consts[TypeConst.pathReports] = cmdParams[i + 1];
                            i++;
                        }
                        break;  

                    // The value is compared case-insensitively; any value other than OS or User
                    // leaves None but is still consumed.
                    case "--startup":
                        if (i < argsCount - 1)
                        {
                            string _param = cmdParams[i + 1];
                            if (string.Equals(_param, "OS", StringComparison.OrdinalIgnoreCase))//на рівні ОС
                            {
                                this.Consts[TypeConst.levelStartUp] = LevelStartUp.OS;
                            }
                            else if (string.Equals(_param, "User", StringComparison.OrdinalIgnoreCase))//на рівні юзера
                            {
                                this.Consts[TypeConst.levelStartUp] = LevelStartUp.User;
                            }
                            i++;
                        }
                        break;                                      

                    case "--protocol":
                        this.Consts[TypeConst.installProtocolDriver] = true;
                        break;

                    // Unlike installProtocolDriver, this key is assigned only when --loaddriver is
                    // followed by a value.
                    case "--loaddriver":

                        if (i < argsCount - 1)
                        {
                            this.Consts[TypeConst.installPOSTerminalDriver] = cmdParams[i + 1];
                            i++;
                        }
                        break;


                }
            }

            //default
            verifyPath(TypeConst.pathConfig, Path.Combine((string)this.Consts[TypeConst.pathApp], "config"));
            // Each path keeps its command-line value or else gets its named subfolder of pathApp;
            // pathDB has no switch above, so it is set only by this call.
            verifyPath(TypeConst.pathLogs, Path.Combine((string)this.Consts[TypeConst.pathApp], "logs"));
            verifyPath(TypeConst.pathLangs, Path.Combine((string)this.Consts[TypeConst.pathApp], "localization"));
            verifyPath(TypeConst.pathBackup, Path.Combine((string)this.Consts[TypeConst.pathApp], "backup"));
            verifyPath(TypeConst.pathUpdate, Path.Combine((string)this.Consts[TypeConst.pathApp], "update"));
            verifyPath(TypeConst.pathReports, Path.Combine((string)this.Consts[TypeConst.pathApp], "reports"));
            verifyPath(TypeConst.pathDB, Path.Combine((string)this.Consts[TypeConst.pathApp], "db"));
        }

        /// <summary>
        /// A blank setting is replaced by directoryName and stored back into Consts. If the
        /// DirectoryExists extension then returns false, only a fatal log entry is written, so the
        /// setting is kept and construction continues.
        /// </summary>
        private void verifyPath(TypeConst paramName, string directoryName)
        {
            var path = (string)this.Consts[paramName];
            if (string.IsNullOrWhiteSpace(path))
            {
                if (!string.IsNullOrWhiteSpace(directoryName))
                {
                    path = directoryName;
                    this.Consts[paramName] = directoryName;
                }
            }            

            if(! new DirectoryInfo(path).DirectoryExists(true))
            {
                Serilog.Log.Fatal("Path not found > " + path);
            }
        }
    }
}
