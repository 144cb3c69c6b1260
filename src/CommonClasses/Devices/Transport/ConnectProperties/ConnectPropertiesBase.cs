using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace CommonClasses.Devices.Transport.ConnectProperties
{
    /// <summary>
    /// Connection settings of a device; "mode" names the kind of link.
    /// </summary>
    public abstract class ConnectPropertiesBase
    {
        [JsonProperty("mode", Order = -2)]
        [JsonConverter(typeof(StringEnumConverter))]
        public ConnectType Mode { get; set; }
    }

    /// <summary>
    /// TCP link to host:port.
    /// </summary>
    public class TCPConnectProperties : ConnectPropertiesBase
    {
        public TCPConnectProperties() { Mode = ConnectType.tcp; }
        public string Host { get; set; }
        public uint Port { get; set; }
    }

    /// <summary>
    /// Serial link to the port COM{Port}.
    /// </summary>
    public class RS232ConnectProperties : ConnectPropertiesBase
    {
        public RS232ConnectProperties() { Mode = ConnectType.rs232; }
        public uint Port { get; set; }
        public uint Baudrate { get; set; }
    }

    /// <summary>
    /// Serial link to a device path such as /dev/ttyUSB0.
    /// </summary>
    public class LinuxRS232ConnectProperties : ConnectPropertiesBase
    {
        public LinuxRS232ConnectProperties() { Mode = ConnectType.serial; }
        public string Port { get; set; }
        public uint Baudrate { get; set; }
    }

    /// <summary>
    /// Reads connect properties into the class their "mode" names (given in the order tcp, rs232,
    /// serial); writing is left to the default serializer.
    /// </summary>
    public class ConnectPropertiesConverter : JsonConverter
    {
        private readonly Type[] modeTypes;

        public ConnectPropertiesConverter(Type tcp, Type rs232)
        {
            modeTypes = new[] { tcp, rs232 };
        }

        public ConnectPropertiesConverter(Type tcp, Type rs232, Type serial)
        {
            modeTypes = new[] { tcp, rs232, serial };
        }

        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => typeof(ConnectPropertiesBase).IsAssignableFrom(objectType);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            var json = JObject.Load(reader);
            var type = objectType;
            if (type.IsAbstract)
            {
                var known = Enum.TryParse(json.GetValue("mode", StringComparison.OrdinalIgnoreCase)?.ToString(), out ConnectType mode);
                type = known && Enum.IsDefined(typeof(ConnectType), mode) && (int)mode < modeTypes.Length ? modeTypes[(int)mode] : null;
                if (type == null)
                    throw new JsonSerializationException($"Unsupported connect mode in {json.ToString(Formatting.None)}");
            }
            var target = (ConnectPropertiesBase)Activator.CreateInstance(type);
            var fixedMode = target.Mode;
            serializer.Populate(json.CreateReader(), target);
            target.Mode = fixedMode;
            return target;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}
