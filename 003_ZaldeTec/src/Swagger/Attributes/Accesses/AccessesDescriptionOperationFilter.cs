/*
 * Swashbuckle calls Apply for each operation, and it appends a paragraph naming the resource type
 * and its accesses for each access attribute declared directly on the action method.
 */
using System.Linq;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ZaldeTec.Swagger.Attributes.Accesses;

public class AccessesDescriptionOperationFilter : IOperationFilter {
    public void Apply(OpenApiOperation operation, OperationFilterContext context) {
        foreach (var attr in context.MethodInfo.GetCustomAttributes(typeof(AccessesDescriptionAttribute), false).OfType<AccessesDescriptionAttribute>()) {
            // An attribute with no accesses adds nothing, and each of several attributes adds its
            // own paragraph.
            if (attr.Accesses.Any()) {
                var resourceName = attr.ResourceType.ToString();
                var accesses = string.Join(", ", attr.Accesses.Select(a => a.ToString()));
                // A null description just becomes the appended text, because C# concatenation
                // treats null as empty.
                operation.Description += "\n\n Доступы к " + resourceName + " : " + accesses;
            }
        }
    }
}
