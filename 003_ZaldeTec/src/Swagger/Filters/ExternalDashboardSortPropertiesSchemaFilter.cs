/*
 * Swashbuckle schema filter that turns the schema of either of two sort-properties interfaces into
 * a union of its concrete implementations. Apply looks up the type being generated in a static
 * map. Any other type is left untouched. For a mapped interface, it empties the interface's own
 * schema and fills anyOf with one generated schema per concrete type.
 */
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections.Generic;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

namespace ZaldeTec.Swagger.Filters
{
    public sealed class ExternalDashboardSortPropertiesSchemaFilter : ISchemaFilter
    {
        /// <summary>
        /// Keys are the interfaces; values list the concrete types, five per interface, whose
        /// schemas become the anyOf alternatives.
        /// </summary>
        private static readonly IReadOnlyDictionary<Type, Type[]> ConcreteTypes = new Dictionary<Type, Type[]>
        {
            [typeof(IExternalDashboardItemSortPropertiesResponse)] =
            [
                typeof(ExternalDashboardItemSortDimensionPropertiesResponse),
                typeof(ExternalDashboardItemSortMeasureFormulaPropertiesResponse),
                typeof(ExternalDashboardItemPivotSortDimensionPropertiesResponse),
                typeof(ExternalDashboardItemPivotSortMeasureFormulaPropertiesResponse),
                typeof(ExternalDashboardItemHeatMapSortDimensionPropertiesResponse)
            ],
            [typeof(IExternalDashboardChangeSortPropertiesRequest)] =
            [
                typeof(ExternalDashboardChangeSortDimensionPropertiesRequest),
                typeof(ExternalDashboardChangeSortMeasureFormulaPropertiesRequest),
                typeof(ExternalDashboardChangePivotSortDimensionPropertiesRequest),
                typeof(ExternalDashboardChangePivotSortMeasureFormulaPropertiesRequest),
                typeof(ExternalDashboardChangeHeatMapSortDimensionPropertiesRequest)
            ]
        };

        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            if (!ConcreteTypes.TryGetValue(context.Type, out var concreteTypes))
            {
                return;
            }

            // Dropping type, properties and required leaves only the anyOf alternatives describing
            // the value. Clearing AnyOf first means a repeated run replaces the alternatives
            // instead of appending to them.
            schema.Type = null;
            schema.Properties.Clear();
            schema.Required.Clear();
            schema.AnyOf.Clear();

            foreach (var concreteType in concreteTypes)
            {
                // Passing the shared repository lets the generator store each concrete schema
                // alongside the document's other schemas.
                schema.AnyOf.Add(context.SchemaGenerator.GenerateSchema(
                    concreteType,
                    context.SchemaRepository));
            }
        }
    }
}
