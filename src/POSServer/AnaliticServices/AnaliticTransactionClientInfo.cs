/*
 * Collects application and operating-system facts for analytics events. ClientInfoBaseDTO gathers
 * them once in its constructor. ClientInfoDTO only forwards them after PrepareData hands it a base
 * instance, and before that call its five forwarded properties are all null. Those properties
 * carry JsonProperty settings that drop null values from serialized output, while the two public
 * fields are always written.
 */
using CommonClasses;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace POSServer.AnaliticServices
{
    static class ClientInfo
    {
        public static ClientInfoDTO GetClientInfo()
        {
            return new ClientInfoDTO();
        }
    }

    class ClientInfoDTO
    {
        /// <summary>
        /// Stays null after GetClientInfo, which creates the object without a base; the
        /// null-conditional getters turn that into null values.
        /// </summary>
        ClientInfoBaseDTO _clientInfoBaseDTO;

        [JsonProperty(Required = Required.Default,
                  DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string app_name
        { 
            get
            {
                return _clientInfoBaseDTO?.app_name;
            }
        }

        [JsonProperty(Required = Required.Default,
                  DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string app_version
        {
            get
            {
                return _clientInfoBaseDTO?.app_version;
            }
        }

        [JsonProperty(Required = Required.Default,
                  DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string os_name
        { 
            get
            {
                return _clientInfoBaseDTO?.os_name;
            }
        }

        [JsonProperty(Required = Required.Default,
                  DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string os_platform
        { 
            get
            {
                return _clientInfoBaseDTO?.os_platform;
            }
        }

        [JsonProperty(Required = Required.Default,
                  DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string os_version
        { 
            get
            {
                return _clientInfoBaseDTO?.os_version;
            }
        }

        public bool app_is_first_run;
        public int app_terminals;

        /// <summary>
        /// Stores the reference, so the getters read whatever the given base object holds. Passing
        /// null sends every getter back to null.
        /// </summary>
        public void PrepareData(ClientInfoBaseDTO clientInfoBaseDTO)
        {
            _clientInfoBaseDTO = clientInfoBaseDTO;
        }
    }

    class ClientInfoBaseDTO
    {
        string _app_name;
        string _app_version;
        string _os_name;
        string _os_platform;
        string _os_version;

        [JsonProperty(Required = Required.Default,
                  DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string app_name
        {
            get
            {
                return _app_name;
            }
        }

        [JsonProperty(Required = Required.Default,
                  DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string app_version
        {
            get
            {
                return _app_version;
            }
        }

        [JsonProperty(Required = Required.Default,
                  DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string os_name
        { 
            get
            {
                return _os_name;
            }
        }

        [JsonProperty(Required = Required.Default,
                  DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string os_platform
        { 
            get
            {
                return _os_platform;
            }
        }

        [JsonProperty(Required = Required.Default,
                  DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string os_version
        { 
            get
            {
                return _os_version;
            }
        }

        public ClientInfoBaseDTO()
        {
            InitializeInfo();
        }

        void InitializeInfo()
        {
            // The outer try guards the whole gathering step. If anything throws, fields assigned
            // before the failure keep their values, the rest stay null, and the constructor still
            // returns normally.
            try
            {
                var buildVersionAttribute = Assembly.GetExecutingAssembly().GetCustomAttribute<BuildVersionAttribute>();

                // Null when the assembly has no BuildVersionAttribute. The Version constructor
                // then throws an ArgumentNullException, which the ArgumentException handler below
                // logs, and app_version ends up null.
                string strVersion = buildVersionAttribute?.BuildVersion;
                try
                {
                    Version version = new Version(strVersion);
                    strVersion = $"{version.Major}.{version.Minor}.{version.Build}";
                }
                catch (ArgumentException ex)
                {
                    Log.Fatal($"ArgumentException > {ex.Message}");
                }
                catch (FormatException ex)
                {
                    Log.Fatal($"FormatException > {ex.Message}");
                }
                catch (OverflowException ex)
                {
                    Log.Fatal($"OverflowException > {ex.Message}");
                }
                catch (Exception ex)
                {
                    Log.Fatal($"Exception > {ex.Message}");
                }


                _app_name = "Contoso PayLink";
                _app_version = strVersion;
                _os_name = EnvironmentExtended.GetTypeOS(Environment.OSVersion).ToString();
                // Platform and version come straight from Environment.OSVersion, while os_name
                // goes through the OS classifier on the line above.
                _os_platform = Environment.OSVersion.Platform.ToString();
                _os_version = Environment.OSVersion.Version.ToString();
            }
            catch (Exception ex)
            {
                Log.Fatal("InitializeApplicationInfo.Exception > " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a new dictionary on each call with the same five keys. Values may be null when
        /// gathering failed part way.
        /// </summary>
        public Dictionary<string, object> GetParameters()
        {
            return new Dictionary<string, object> {
                { "app_name", app_name },
                { "app_version", app_version },
                { "os_name", os_name },
                { "os_platform", os_platform },
                { "os_version", os_version }
            };
        }
    }
}
