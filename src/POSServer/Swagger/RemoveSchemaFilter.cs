/*
 * Runs on the finished OpenAPI document and deletes each component schema whose id is listed in
 * _excludedSchemas. Any error is logged at Fatal level instead of thrown, so document generation
 * goes on.
 */
using Microsoft.OpenApi.Models;
using Serilog;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections.Generic;

namespace POSServer.Swagger
{
    public class RemoveSchemaFilter : IDocumentFilter
    {
        /// <summary>
        /// Ids are matched exactly; add an id here to drop that schema from the document.
        /// </summary>
        private readonly HashSet<string> _excludedSchemas = new HashSet<string> { "ConnectProperties" };

        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            try
            {
                foreach (var key in _excludedSchemas)
                {
                    if (swaggerDoc.Components.Schemas.ContainsKey(key))
                    {
                        swaggerDoc.Components.Schemas.Remove(key);
                    }
                }
            }
            catch (ArgumentNullException ex)
            {
                Log.Fatal($"ArgumentNullException > {ex.Message}");
            }
            catch (Exception ex)
            {
                Log.Fatal($"Exception > {ex.Message}");
            }
        }
    }
}
