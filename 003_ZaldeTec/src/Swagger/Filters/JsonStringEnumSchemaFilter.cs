/*
 * Rewrites Swashbuckle schemas so that enums serialized by System.Text.Json's string enum
 * converter are shown as strings listing their names instead of numbers. Apply handles two cases.
 * A schema generated for an enum type itself is rewritten directly. For any other type, each
 * public enum property marked for the converter has its matching property schema rewritten. The
 * converter counts when its attribute is on the property or on the enum type, in either its
 * non-generic or generic form. Before a schema's reference is dropped, its description is copied
 * from the referenced schema so the text is not lost.
 */
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;

namespace ZaldeTec.Swagger.Filters
{
    public sealed class JsonStringEnumSchemaFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            // Unwraps nullable enums, e.g. MyEnum? becomes MyEnum, so they are detected like plain
            // ones.
            var enumType = Nullable.GetUnderlyingType(context.Type) ?? context.Type;

            if (enumType.IsEnum)
            {
                // MemberInfo can be null when the schema is for the type itself; then only the
                // attribute on the enum type can match.
                if (UsesJsonStringEnumConverter(context.MemberInfo, enumType))
                {
                    ApplyStringEnumSchema(schema, enumType, context.SchemaRepository);
                }

                // Enum schemas stop here and stay numeric when no converter attribute is found.
                return;
            }

            ApplyStringEnumPropertySchemas(schema, context.Type, context.SchemaRepository);
        }

        private static void ApplyStringEnumPropertySchemas(
            OpenApiSchema schema,
            Type contractType,
            Swashbuckle.AspNetCore.SwaggerGen.SchemaRepository schemaRepository)
        {
            foreach (var property in contractType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

                if (!propertyType.IsEnum || !UsesJsonStringEnumConverter(property, propertyType))
                {
                    continue;
                }

                // JsonPropertyName wins over the CLR name. The case-insensitive match lets a
                // property named Status find a schema key "status".
                var serializedName = property.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? property.Name;
                var propertyKey = schema.Properties.Keys.FirstOrDefault(name =>
                    string.Equals(name, serializedName, StringComparison.OrdinalIgnoreCase));

                // With no matching key, for example a property absent from the schema, it is
                // skipped.
                if (propertyKey is not null)
                {
                    ApplyStringEnumSchema(schema.Properties[propertyKey], propertyType, schemaRepository);
                }
            }
        }

        private static void ApplyStringEnumSchema(
            OpenApiSchema schema,
            Type enumType,
            Swashbuckle.AspNetCore.SwaggerGen.SchemaRepository schemaRepository)
        {
            // The description must be read before Reference is cleared, because afterwards the
            // referenced schema can no longer be found; ??= keeps an existing description.
            schema.Description ??= GetReferencedDescription(schema, schemaRepository);
            schema.Reference = null;
            schema.AllOf.Clear();
            schema.OneOf.Clear();
            schema.AnyOf.Clear();
            schema.Type = "string";
            // Clearing Format removes any numeric format, such as int32, left from the integer
            // form.
            schema.Format = null;
            schema.Enum.Clear();

            // Adds one string entry for each name that reflection returns for the enum.
            foreach (var enumName in enumType.GetEnumNames())
            {
                schema.Enum.Add(new OpenApiString(enumName));
            }
        }

        private static string GetReferencedDescription(
            OpenApiSchema schema,
            Swashbuckle.AspNetCore.SwaggerGen.SchemaRepository schemaRepository)
        {
            if (schema.Reference is not null && schemaRepository.Schemas.TryGetValue(schema.Reference.Id, out var referencedSchema))
            {
                return referencedSchema.Description;
            }

            // A lone allOf entry, such as allOf holding only a $ref, is followed recursively. Any
            // other shape yields null.
            if (schema.AllOf.Count == 1)
            {
                return GetReferencedDescription(schema.AllOf[0], schemaRepository);
            }

            return null;
        }

        private static bool UsesJsonStringEnumConverter(MemberInfo memberInfo, Type enumType)
        {
            // Either attribute is enough; the property's attribute is read only when member info
            // exists.
            var memberConverter = memberInfo?.GetCustomAttribute<JsonConverterAttribute>()?.ConverterType;
            var typeConverter = enumType.GetCustomAttribute<JsonConverterAttribute>()?.ConverterType;

            return IsJsonStringEnumConverter(memberConverter) || IsJsonStringEnumConverter(typeConverter);
        }

        private static bool IsJsonStringEnumConverter(Type converterType)
        {
            if (converterType is null)
            {
                return false;
            }

            // Matches JsonStringEnumConverter and any type assignable to it.
            if (typeof(JsonStringEnumConverter).IsAssignableFrom(converterType))
            {
                return true;
            }

            // Matches JsonStringEnumConverter<TEnum> for any TEnum by comparing its open generic
            // definition.
            return converterType.IsGenericType &&
                converterType.GetGenericTypeDefinition() == typeof(JsonStringEnumConverter<>);
        }
    }
}
