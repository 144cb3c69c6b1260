/*
 * Tags an action parameter with a list of types, passed as constructor arguments and exposed
 * through DataType.
 */
using System;

namespace POSServer.Swagger
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public class SwaggerDynamicTypeAttribute : Attribute
    {
        public Type[] DataType { get; }
        
        public SwaggerDynamicTypeAttribute(params Type[] dataType)
        {
            DataType = dataType;
        }
    }
}
