/*
 * Appends the access type of each ApiTypeDescriptionAttribute declared directly on an action
 * method to that operation's Swagger description, one paragraph per attribute.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Linq;

namespace ZaldeTec.Swagger.Attributes.ApiType
{
    public class ApiTypeDescriptionOperationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            foreach (ApiTypeDescriptionAttribute? attribute in context.MethodInfo.GetCustomAttributes(typeof(ApiTypeDescriptionAttribute), false).OfType<ApiTypeDescriptionAttribute>())
            {
                string access = attribute.ApiAccessType.ToString();
                // The leading blank line keeps any existing description as a separate paragraph
                // above this text.
                operation.Description += "\n\n Тип API : " + access;
            }
        }
    }
}
