/*
 * Replaces each enum schema's description with an HTML list of the enum's members. Each item shows
 * the numeric value, the member name and, when present, the text of its Description attribute.
 * Schemas without enum values, and types that are not enums, are left unchanged.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.ComponentModel;
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ZaldeTec.Swagger.Filters
{
    public class EnumTypesSchemaFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            var stringBuilder = new StringBuilder();
            var enumType = context.Type;
            var schemaTypeName = enumType.Name;

            if (schema.Enum != null && schema.Enum.Count > 0 && enumType != null && enumType.IsEnum) // has enum values
            {
                stringBuilder.Append("<p>Members:</p><ul>");

                foreach (var enumValue in enumType.GetEnumValuesAsUnderlyingType())
                {
                    string label = enumType.GetEnumName(enumValue);
                    // For example, member Active = 2 described as "In use" renders as 2 (Active)
                    // in italics, followed by " - In use".
                    Int32 value = Convert.ToInt32(enumValue);
                    // The member is matched by name and must be declared on the enum itself before
                    // its Description attribute is read. A member without the attribute gets an
                    // item with no dash or text.
                    string description = enumType.GetMember(label)
                                .FirstOrDefault(m => m.DeclaringType == enumType)
                                ?.GetCustomAttribute<DescriptionAttribute>()
                                ?.Description;

                    if (description != null)
                        stringBuilder.Append("<li><i>").Append(value).Append(" (").Append(label).Append(")</i> - ").Append(description).Append("</li>");
                    else
                        stringBuilder.Append("<li><i>").Append(value).Append(" (").Append(label).Append(")</i></li>");
                }

                stringBuilder.Append("</ul>");
                // The description is overwritten, so any earlier description on the schema is
                // replaced.
                schema.Description = stringBuilder.ToString();
                stringBuilder.Clear();
            }
        }
    }
}
