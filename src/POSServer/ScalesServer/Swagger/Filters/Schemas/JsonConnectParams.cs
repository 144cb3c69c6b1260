/*
 * Swashbuckle schema filter that renames generated schema properties to match Newtonsoft's names.
 * It also turns the jsonConnectParams parameter into a choice among three connection property
 * types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonClasses.Devices.Transport.ConnectProperties;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace POSServer.ScalesServer.Swagger.Filters.Schemas
{
    internal class JsonConnectParams : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            // Получаем сериализованную схему объекта с учетом JsonProperty
            var serializer = new JsonSerializer { ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() } };
            // Camel-case names as the API writes them; explicit JsonProperty names are kept as
            // given.
            var contract = serializer.ContractResolver.ResolveContract(context.Type) as JsonObjectContract;
            // Only object contracts are renamed. Arrays, dictionaries and primitive types resolve
            // to other contract types and are left unchanged.
            if (contract != null)
            {
                // The loop walks the contract's list, so moving keys in schema.Properties inside
                // it does not disturb the enumeration. A schema key that matches the CLR name,
                // ignoring case, is moved to the Newtonsoft name. For example, a property Port
                // with JsonProperty("port_num") moves schema key "port" to "port_num", while a key
                // already equal to the target is left as it is.
                foreach (var property in contract.Properties)
                {
                    // Устанавливаем корректное имя свойства
                    var propertyName = schema.Properties.Keys.FirstOrDefault(k =>
                        string.Equals(k, property.UnderlyingName, StringComparison.OrdinalIgnoreCase));
                    if (propertyName != null && propertyName != property.PropertyName)
                    {
                        // The indexer overwrites any schema entry already stored under the target
                        // name.
                        schema.Properties[property.PropertyName] = schema.Properties[propertyName];
                        schema.Properties.Remove(propertyName);
                    }
                }
            }

            // Обработка параметра JsonConnectParams
            if (context.ParameterInfo?.Name == "jsonConnectParams")
            {
                // Swashbuckle sets ParameterInfo only when the schema is generated for an action
                // parameter, so this branch applies only to a parameter named exactly
                // jsonConnectParams.
                schema.Type = "object";
                schema.OneOf = new List<OpenApiSchema>
                {
                    context.SchemaGenerator.GenerateSchema(typeof(TCPConnectProperties), context.SchemaRepository),
                    context.SchemaGenerator.GenerateSchema(typeof(RS232ConnectProperties), context.SchemaRepository),
                    context.SchemaGenerator.GenerateSchema(typeof(LinuxRS232ConnectProperties), context.SchemaRepository)
                };
                schema.Description = "Allowed JSON data types: TCPConnectProperties, RS232ConnectProperties, LinuxRS232ConnectProperties";
            }
        }
    }
}
