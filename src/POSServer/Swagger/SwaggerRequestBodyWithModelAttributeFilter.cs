/*
 * Works per documented operation, checking only body-bound parameters. A tagged parameter's model
 * schema is generated through the shared SchemaRepository, so it is registered with the document's
 * components.
 */
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Linq;

namespace POSServer.Swagger
{
    /// <summary>
    /// Replaces each request body schema with the model named by
    /// SwaggerRequestBodyWithModelAttribute, looked up on the parameter.
    /// </summary>
    public class SwaggerRequestBodyWithModelAttributeFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            foreach (var p in context.ApiDescription.ParameterDescriptions.Where(p => p.Source == BindingSource.Body))
            {
                // Only controller action parameters are inspected; any other parameter gives null
                // and is skipped. Inherited attributes count, and the first one found is used.
                var attr = (SwaggerRequestBodyWithModelAttribute)(p.ParameterDescriptor as Microsoft.AspNetCore.Mvc.Controllers.ControllerParameterDescriptor)?.ParameterInfo.GetCustomAttributes(typeof(SwaggerRequestBodyWithModelAttribute), true).FirstOrDefault();

                if (attr == null)
                    continue;

                // Every media type gets the same schema, and if two body parameters carry the
                // attribute, the later one's model wins.
                foreach (var c in operation.RequestBody.Content)
                {
                    c.Value.Schema = context.SchemaGenerator.GenerateSchema(attr.ModelType, context.SchemaRepository);
                }
            }
        }
    }
}
