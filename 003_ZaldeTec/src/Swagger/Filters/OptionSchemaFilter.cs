/*
 * Makes the schema of a wrapped option type mirror the schema of the type it wraps. It only acts
 * when the schema's type is a closed generic whose definition is one of four recognised wrappers.
 * It then obtains the schema of the first type argument, reusing the one the repository holds or
 * generating a new one, and copies nearly every property onto the wrapper's schema. The result is
 * marked nullable and its description gains a note that the value distinguishes undefined from
 * null.
 */
using System;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using ZaldeTec.Core.Query;
using ZaldeTec.ViewModels.Users.External.PostUsers.RequestModels;
using ZaldeTec.ViewModels.DataSource.External.PostDataSources.RequestModels;
using ZaldeTec.ViewModels.DataSet.External.PostDataSets.RequestModels;

namespace ZaldeTec.Swagger.Filters
{
    public class OptionSchemaFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {

            var type = context.Type;
            if (type.IsGenericType && IsOptionType(type.GetGenericTypeDefinition()))
            {
                var genericArgType = type.GenericTypeArguments[0];
                // A schema already stored for the argument type is reused. Otherwise one is
                // generated, passing along the member and parameter information the wrapper itself
                // was generated for.
                if(!context.SchemaRepository.TryLookupByType(genericArgType, out OpenApiSchema baseSchema))
                {
                    baseSchema = context.SchemaGenerator.GenerateSchema(genericArgType, context.SchemaRepository, context.MemberInfo, context.ParameterInfo);
                }
                schema.Title = baseSchema.Title;
                schema.Type = baseSchema.Type;
                schema.Format = baseSchema.Format;
                // The base description goes inside the parentheses. When the base schema has none,
                // the text ends in empty parentheses.
                schema.Description = "Позволяет отличить 'undefined' от 'null' (" + baseSchema.Description + ")";
                schema.Maximum = baseSchema.Maximum;
                schema.ExclusiveMaximum = baseSchema.ExclusiveMaximum;
                schema.Minimum = baseSchema.Minimum;
                schema.ExclusiveMinimum = baseSchema.ExclusiveMinimum;
                schema.MaxLength = baseSchema.MaxLength;
                schema.MinLength = baseSchema.MinLength;
                schema.Pattern = baseSchema.Pattern;
                schema.MultipleOf = baseSchema.MultipleOf;
                schema.Default = baseSchema.Default;
                schema.ReadOnly = baseSchema.ReadOnly;
                schema.WriteOnly = baseSchema.WriteOnly;
                schema.AllOf = baseSchema.AllOf;
                schema.OneOf = baseSchema.OneOf;
                schema.AnyOf = baseSchema.AnyOf;
                schema.Not = baseSchema.Not;
                schema.Required = baseSchema.Required;
                schema.Items = baseSchema.Items;
                schema.MaxItems = baseSchema.MaxItems;
                schema.MinItems = baseSchema.MinItems;
                schema.UniqueItems = baseSchema.UniqueItems;
                schema.Properties = baseSchema.Properties;
                schema.MaxProperties = baseSchema.MaxProperties;
                schema.MinProperties = baseSchema.MinProperties;
                schema.AdditionalPropertiesAllowed = baseSchema.AdditionalPropertiesAllowed;
                schema.AdditionalProperties = baseSchema.AdditionalProperties;
                schema.Discriminator = baseSchema.Discriminator;
                schema.Example = baseSchema.Example;
                schema.Enum = baseSchema.Enum;
                // Nullable is set to true whatever the base schema says, in line with the note
                // that null is a distinct value.
                schema.Nullable = true;
                schema.ExternalDocs = baseSchema.ExternalDocs;
                schema.Deprecated = baseSchema.Deprecated;
                schema.Xml = baseSchema.Xml;
                schema.Extensions = baseSchema.Extensions;
                schema.UnresolvedReference = baseSchema.UnresolvedReference;
                // Copying Reference makes the wrapper point at the same component as the base
                // schema when the base is a referenced component.
                schema.Reference = baseSchema.Reference;
            }
        }

        /// <summary>
        /// Compares against open generic definitions, so callers pass the result of
        /// GetGenericTypeDefinition rather than the closed type. For example, Option of int matches
        /// only after reduction to Option of T.
        /// </summary>
        private static bool IsOptionType(Type type)
        {
            return type == typeof(Option<>)
                || type == typeof(ExternalUserPageFilterOption<>)
                || type == typeof(ExternalDataSourceFilterOptionRequest<>)
                || type == typeof(ExternalDataSetPageFilterOption<>);
        }
    }
}
