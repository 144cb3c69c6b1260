/*
 * Rewrites generated schemas by type. ScaleDeviceDTO and ScaleRS232 get their "properties" member
 * expressed as a oneOf of the ScaleTCP and ScaleRS232 schemas, and ScaleRS232 also gets a
 * read-only "mode" whose only value is rs232. Every other type has its property keys renamed to
 * the names Json.NET writes. A parameter named jsonConnectParams is documented as one of the three
 * POS connect-property objects.
 */
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using CommonClasses.ScalesServer.Devices;
using CommonClasses.ScalesServer.Devices.ConnectProperties;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Collections.Generic;
using System.Linq;

namespace POSServer.Swagger
{
    public class JsonConnectParamsSchemaFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            // The references use the id only, so schemas with the ids ScaleTCP and ScaleRS232 must
            // exist in the document's components for them to resolve.
            if (context.Type == typeof(ScaleDeviceDTO))
            {
                if (schema.Properties.ContainsKey("properties"))
                {
                    schema.Properties["properties"].OneOf = new List<OpenApiSchema>
                    {
                        new OpenApiSchema { Reference = new OpenApiReference { Id =  "ScaleTCP", Type = ReferenceType.Schema } },
                        new OpenApiSchema { Reference = new OpenApiReference { Id =  "ScaleRS232", Type = ReferenceType.Schema } }
                    };
                    // Cleared so that no generated anyOf or allOf is left beside the oneOf.
                    schema.Properties["properties"].AnyOf = null;
                    schema.Properties["properties"].AllOf = null;
                }
            }
            else if (context.Type == typeof(ScaleRS232))
            {
                if (schema.Properties.ContainsKey("properties"))
                {
                    schema.Properties["properties"].OneOf = new List<OpenApiSchema>
                    {
                        new OpenApiSchema { Reference = new OpenApiReference { Id =  "ScaleTCP", Type = ReferenceType.Schema } },
                        new OpenApiSchema { Reference = new OpenApiReference { Id =  "ScaleRS232", Type = ReferenceType.Schema } }
                    };
                    schema.Properties["properties"].AnyOf = null;
                    schema.Properties["properties"].AllOf = null;
                }

                // Set without a key check, so the mode entry is added even when the generated
                // schema lacked it.
                schema.Properties["mode"] = new OpenApiSchema
                {
                    Type = "string",
                    Enum = new List<IOpenApiAny>
                    {
                        new OpenApiString(ConnectType.rs232.ToString())
                    },
                    ReadOnly = true,
                };
            }
            else
            {
                // Renames each schema property to its JsonProperty name, other names camel-cased as
                // the API writes them, so the documented keys match the JSON on the wire.
                if (new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() }.ResolveContract(context.Type) is JsonObjectContract jsonObjectContract)
                {
                    foreach (var property in jsonObjectContract.Properties)
                    {
                        // Schema keys are matched to the CLR property name ignoring case. For
                        // example, a property MerchantId with [JsonProperty("merchant_id")] finds
                        // the key "merchantId" and moves it to "merchant_id". A plain property
                        // whose camel-cased name already equals its key is left alone.
                        var propertyKey = schema.Properties.Keys.FirstOrDefault(k => string.Equals(k, property.UnderlyingName, System.StringComparison.OrdinalIgnoreCase));
                        if (propertyKey != null && propertyKey != property.PropertyName)
                        {
                            // The loop walks the contract's properties, so changing
                            // schema.Properties here does not disturb the enumeration.
                            schema.Properties[property.PropertyName] = schema.Properties[propertyKey];
                            schema.Properties.Remove(propertyKey);
                        }
                    }
                }

                // Matched by parameter name, so renaming the action parameter drops this oneOf.
                if (context.ParameterInfo?.Name == "jsonConnectParams")
                {
                    schema.Type = "object";
                    schema.OneOf = new List<OpenApiSchema>
                    {
                        context.SchemaGenerator.GenerateSchema(typeof(TCPConnectPropertiesPOS), context.SchemaRepository),
                        context.SchemaGenerator.GenerateSchema(typeof(RS232ConnectPropertiesPOS), context.SchemaRepository),
                        context.SchemaGenerator.GenerateSchema(typeof(LinuxRS232ConnectPropertiesPOS), context.SchemaRepository),
                    };
                    schema.Description = $"Allowed JSON data types: TCPConnectProperties, RS232ConnectProperties, LinuxRS232ConnectProperties";
                }
            }
        }
    }
}
