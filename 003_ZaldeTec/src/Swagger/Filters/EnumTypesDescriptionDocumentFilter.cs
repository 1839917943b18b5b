/*
 * Adds a link to each query parameter in the generated OpenAPI document whose schema is a schema
 * reference. The link is an HTML anchor to that referenced model's section.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Linq;

namespace ZaldeTec.Swagger.Filters
{
    public class EnumTypesDescriptionDocumentFilter : IDocumentFilter
    {
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            var parametrs = swaggerDoc.Paths.Values.SelectMany(p => p.Operations.Values.SelectMany(v => v.Parameters)).Where(p => p.In == ParameterLocation.Query);

            foreach (var item in parametrs)
            {
                var enumName = item.Schema.Reference?.Id;

                if (!String.IsNullOrEmpty(enumName))
                {
                    // A newline separates the link from existing text. A blank or missing
                    // description gets the link alone.
                    if (!string.IsNullOrWhiteSpace(item.Description))
                    {
                        item.Description += Environment.NewLine;
                    }

                    item.Description += $"<a href='#model-{enumName}'>{enumName}</a> model.";
                }
            }

        }
    }
}
