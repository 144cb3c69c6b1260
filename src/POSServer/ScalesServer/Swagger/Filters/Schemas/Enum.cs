/*
 * Swashbuckle schema filter whose Apply returns each schema as generated. Its two private helpers
 * build an empty list of OpenAPI values and a bare string-typed schema.
 */
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections.Generic;

namespace POSServer.ScalesServer.Swagger.Filters.Schemas
{
    /// <summary>
    /// Inside this namespace, the simple name Enum refers to this class rather than System.Enum.
    /// </summary>
    internal class Enum : ISchemaFilter
    {
        public void Apply(OpenApiSchema model, SchemaFilterContext context)
        {
        }
        private List<IOpenApiAny> GetProtocolTypeList()
        {
            return new List<IOpenApiAny>()
            {
            };
        }

        
        private OpenApiSchema GetModeSchema()
        {
            return new OpenApiSchema
            {
                Type = "string",
            };
        }
    }
}
