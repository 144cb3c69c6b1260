/*
 * Swagger operation filter: Swashbuckle calls Apply for each API operation with the generated
 * OpenApiOperation and its context, and this Apply returns the operation as generated.
 */
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.Filters;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace POSServer.ScalesServer.Swagger.Filters.Operations
{
    internal class RequestBodyWithModelAttribute : IOperationFilter
    {
        public RequestBodyWithModelAttribute() { }

        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
        }
    }
}
