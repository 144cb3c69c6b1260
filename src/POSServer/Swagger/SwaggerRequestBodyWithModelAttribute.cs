/*
 * Tags an action parameter with the model type whose schema
 * SwaggerRequestBodyWithModelAttributeFilter puts in the request body.
 */
using System;

namespace POSServer.Swagger
{
    [AttributeUsage (AttributeTargets.Parameter)]
    public class SwaggerRequestBodyWithModelAttribute : Attribute
    {
        public Type ModelType { get; }
        public SwaggerRequestBodyWithModelAttribute(Type modelType)
        {
            ModelType = modelType;
        }
    }
}
