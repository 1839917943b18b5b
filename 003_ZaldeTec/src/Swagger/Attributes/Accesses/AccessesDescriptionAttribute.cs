/*
 * Lets an action method be tagged with a resource type and the operations allowed on it. The
 * Swagger filter then adds one line per tag to that operation's description. It reads only
 * attributes declared directly on the method, because inherit is false. A tag with no accesses
 * adds nothing.
 */
using Microsoft.OpenApi.Models;
using ZaldeTec.Database.Models.Enums;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Linq;

namespace ZaldeTec.Swagger.Attributes.Accesses
{
    /// <summary>
    /// AllowMultiple lets one action list accesses for several resource types, and each type gets
    /// its own line.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class AccessesDescriptionAttribute : Attribute
    {
        public AllowOperationType[] Accesses { get; set; }
        public ResourceType ResourceType { get; set; }

        public AccessesDescriptionAttribute(ResourceType type, params AllowOperationType[] accesses)
        {
            ResourceType = type;
            Accesses = accesses;
        }
    }

    public class AccessesDescriptionOperationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            foreach (AccessesDescriptionAttribute? attribute in context.MethodInfo.GetCustomAttributes(typeof(AccessesDescriptionAttribute), false).OfType<AccessesDescriptionAttribute>())
            {
                if (attribute.Accesses.Any())
                {
                    string resourcesType = attribute.ResourceType.ToString();
                    string accesses = String.Join(", ", attribute.Accesses.Select(e => e.ToString()));
                    // Appended after a blank line. For example, resource Orders with accesses Read
                    // and Write yields "Доступы к Orders : Read, Write".
                    operation.Description += "\n\n Доступы к " + resourcesType + " : " + accesses;
                }
            }
        }
    }
}
