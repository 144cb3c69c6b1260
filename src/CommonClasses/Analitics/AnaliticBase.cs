using System;
namespace CommonClasses.Analitics
{
    /// <summary>
    /// Base fields for analytics events. Field names are lower-case, so they serialize under those
    /// exact names.
    /// </summary>
    class AnaliticBase
    {
        public string client_id;
        public long event_date;
        public string event_name;

        public AnaliticBase()
        {
            // Milliseconds times 1000 gives microseconds since the Unix epoch. For example,
            // 1,700,000,000,000 ms becomes 1,700,000,000,000,000.
            event_date = DateTimeOffset.Now.ToUnixTimeMilliseconds() * 1000;

        }
        /// <summary>
        /// This overload sets client_id after the parameterless constructor has set event_date.
        /// </summary>
        public AnaliticBase(string clientId) : this()
        {
            client_id = clientId;
        }
    }
}
