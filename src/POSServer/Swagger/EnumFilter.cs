/*
 * Adjusts generated OpenAPI schemas by type. ProtocolType gets its enum replaced by a fixed list
 * of member names. Each of the three POS connect-property types gets its "mode" property replaced
 * by a plain string schema that names the one connection type that variant accepts. Types not
 * matched, POSConnectPropertiesBase included, are left as generated.
 */
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Collections.Generic;

namespace POSServer.Swagger
{
    public class EnumFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema model, SchemaFilterContext context)
        {
            var type = context.Type;

            // Only the names in GetProtocolTypeList appear in the document; members left out of
            // that list are not offered.
            if (type == typeof(ProtocolType))
            {
                model.Enum = GetProtocolTypeList();
            }
            else if (type == typeof(POSConnectPropertiesBase))
            {
            }
            else if (type == typeof(TCPConnectPropertiesPOS))
            {
                // Replaced only if the generated schema already has a property under exactly the
                // key "mode".
                if (model.Properties.ContainsKey("mode"))
                {
                    model.Properties["mode"] = GetModeSchema(CommonClasses.ConnectType.tcp);
                }
            }
            else if (type == typeof(RS232ConnectPropertiesPOS))
            {
                if (model.Properties.ContainsKey("mode"))
                {
                    model.Properties["mode"] = GetModeSchema(CommonClasses.ConnectType.rs232);
                }
            }
            else if (type == typeof(LinuxRS232ConnectPropertiesPOS))
            {
                if (model.Properties.ContainsKey("mode"))
                {
                    model.Properties["mode"] = GetModeSchema(CommonClasses.ConnectType.serial);
                }
            }
        }

        #region Additional methods
        private List<IOpenApiAny> GetProtocolTypeList()
            => new List<IOpenApiAny> { new OpenApiString(ProtocolType.IngenicoBPOS.ToString()), 
                new OpenApiString(ProtocolType.PrivatJSON.ToString()), 
                new OpenApiString(ProtocolType.VerifonePrintec.ToString()),
                new OpenApiString(ProtocolType.SSIJson.ToString()),
                new OpenApiString(ProtocolType.SSIECR.ToString()),
                new OpenApiString(ProtocolType.KKM_2_0.ToString()),
                new OpenApiString(ProtocolType.KKM_3_0.ToString()),
                new OpenApiString(ProtocolType.Asap_PEC.ToString())
            };

        /// <summary>
        /// The allowed value is stated only in the description, not as an enum, so the schema
        /// itself accepts any string. For example, tcp gives the description Allowed values: "tcp".
        /// </summary>
        private OpenApiSchema GetModeSchema(CommonClasses.ConnectType connectType)
        {
            return new OpenApiSchema
            {
                Type = "string",
                Description = $"Allowed values: \"{connectType.ToString()}\""
            };
        }
        #endregion
    }
}
