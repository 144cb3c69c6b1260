/*
 * Defines the JSON payloads sent to the analytics logging endpoint. LoggingBaseDTO stamps each
 * event with its creation time and an optional client id. LoggingAnaliticsDTO adds an optional
 * bank transaction and device list, and LoggingErrorDTO adds a message. Optional members marked to
 * ignore defaults are left out of the JSON when null.
 */
using CommonClasses;
using Newtonsoft.Json;
using POSServer.DataStorage;
using System;

namespace POSServer.AnaliticServices
{
    class LoggingAnalitics
    {
    }

    class LoggingBaseDTO
    {
        public string client_id;

        [JsonProperty(Required = Required.Default,
                  DefaultValueHandling = DefaultValueHandling.Ignore)]
        public ClientInfoDTO client_info;

        public long event_date;

        public string event_name;

        public LoggingBaseDTO() {
            // Multiplies Unix time in milliseconds by 1000, so the value is in microseconds and
            // its last three digits are always zero. For example, 1,234 ms since the epoch gives
            // 1,234,000.
            event_date = DateTimeOffset.Now.ToUnixTimeMilliseconds() * 1000;
        }

        public LoggingBaseDTO(string clientId) : this()
        {
            client_id = clientId;
        }
    }

    class LoggingAnaliticsDTO : LoggingBaseDTO
    {
        public LoggingAnaliticsDTO() : base() { }

        public LoggingAnaliticsDTO(string clientId) : base(clientId) { }

        [JsonProperty(Required = Required.Default,
                  DefaultValueHandling = DefaultValueHandling.Ignore)]
        public BankTransactionDTO bank_transaction;
        [JsonProperty(Required = Required.Default,
                  DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DeviceDTOExtended[] devices;
    }

    class LoggingErrorDTO : LoggingBaseDTO
    {
        public string event_message;
        /// <summary>
        /// Internal, so Newtonsoft.Json does not write it by default; it defaults to Info and stays
        /// in process only.
        /// </summary>
        internal LogLevel log_level = LogLevel.Info;

        public LoggingErrorDTO(string clientId) : base(clientId) { }
    }
}
