/*
 * Splits a GeoJSON column into two string columns named after it with "_type" and "_coordinates"
 * appended. When the JSON has a "geometry" key, the values are read from inside it. The source
 * field is removed from the shared Context.Fields and the two new fields are added, so later steps
 * see the new column set. SQL is produced only for PostgreSQL and ClickHouse. Other sources raise
 * NotSupportedException.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public sealed class GeoJsonTransformation(BaseTransformationContext context) : BaseTransformation(context)
{
    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();

        var fields = Context.Fields;
        var databaseHandler = Context.DatabaseHandler;
        var transformationViewModel = Context.Transformation;
        // The quoted name is taken before the field is removed from the list below.
        var fieldForTransform = fields.GetFieldByTransformationColumn(transformationViewModel);
        var transformingField = Context.DatabaseHandler.ExpressionBuilder.Field(fieldForTransform.ColumnAlias);
        // Removing the source field first keeps it out of the select list built next.
        fields.Remove(fieldForTransform);

        var selectFields = fields.Select(field =>
            $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}").ToList();

        // The order here fixes the output order: the "_type" column comes before "_coordinates".
        foreach (var propName in new[] {"type", "coordinates"})
        {
            var newField = new DataSetFieldViewModel
            {
                ColumnName = fieldForTransform.ColumnAlias + "_" + propName,
                ColumnAlias = fieldForTransform.ColumnAlias + "_" + propName,
                DataType = DataSetFieldDataType.String,
                Nullable = true,
                FieldType = DataSetFieldType.Dimension
            };

            // Each source type gets its own JSON extraction expression aliased to the new column.
            selectFields.Add(databaseHandler.Type switch
                {
                    DataSourceType.Postgresql =>
                        Postgres(transformingField, Context.DatabaseHandler.ExpressionBuilder.Field(newField.ColumnName), propName),
                    DataSourceType.Clickhouse => ClickHouse(transformingField,
                        Context.DatabaseHandler.ExpressionBuilder.Field(newField.ColumnName), propName),
                    _ => throw new NotSupportedException(
                        "'GeoJson' transformation available only in PostgreSQL and Clickhouse context")
                }
            );

            // The new field is added to Context.Fields only after its expression is in the select
            // list, so both stay in the same order.
            fields.Add(newField);
        }

        var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectFields, false);

        var transformInnerQueryAlias = GetTransformInnerQueryAlias(transformationViewModel);

        outputQuery.OuterQuery =
            $"{selectPart} {RootExpressions.FROM.ToString()} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, transformInnerQueryAlias)}";


        return Task.FromResult(outputQuery);
    }

    /// <summary>
    /// $$ makes single braces literal, so '{%}' reaches SQL as written. Only text that starts with
    /// { and ends with } after TRIM is parsed, and anything else yields NULL. -&gt;&gt; returns
    /// text, so for {"type":"Point","coordinates":[1,2]} the columns get 'Point' and '[1,2]'.
    /// </summary>
    private string Postgres(string field, string newField, string jsonProp)
    {
        return $$"""

                        CASE
                            WHEN TRIM({{field}}::text) LIKE '{%}'
                            THEN
                                CASE
                                WHEN ({{field}}::text::json) ->> 'geometry' IS NOT NULL
                                THEN  ({{field}}::text::json) -> 'geometry' ->> '{{jsonProp}}'
                                ELSE  ({{field}}::text::json) ->> '{{jsonProp}}'
                                END
                            ELSE
                            NULL
                        END AS {{newField}}
                        
                """;
    }

    /// <summary>
    /// Values that are not valid JSON give null. simpleJSONHas checks for a "geometry" key, and
    /// JSONExtractRaw pulls that nested object as text before the property is read from it.
    /// </summary>
    private string ClickHouse(string field, string newField, string jsonProp)
    {
        return $"""
                if(isValidJSON(CAST({field}, 'Nullable(String)')),
                    if(
                        simpleJSONHas(CAST({field}, 'Nullable(String)'), 'geometry'),
                        JSONExtractString(JSONExtractRaw(CAST({field}, 'Nullable(String)'), 'geometry'),'{jsonProp}'),
                        JSONExtractString(CAST({field}, 'Nullable(String)'), '{jsonProp}')
                ), null) AS {newField}
                """;
    }
}
