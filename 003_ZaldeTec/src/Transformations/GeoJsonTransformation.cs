/*
 * Splits a GeoJSON column into two text columns that hold its type and its coordinates. It drops
 * the source field from the shared Context.Fields list and selects the remaining fields. For each
 * property it appends a PostgreSQL or ClickHouse expression together with a matching String field,
 * so later steps see the new columns instead of the original. Other data source types throw
 * NotSupportedException.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations
{
    public sealed class GeoJsonTransformation : BaseTransformation
    {
        public GeoJsonTransformation(BaseTransformationContext context) : base(context)
        {
        }

        public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery,
            CancellationToken cToken = default)
        {
            var outputQuery = inputQuery.ToQueryBuilder();

            var fields = Context.Fields;
            var databaseHandler = Context.DatabaseHandler;
            var transformation = Context.Transformation;

            var field = fields.GetFieldByTransformationColumn(transformation);
            var geoJsonField = Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias);

            // Context.Fields is changed in place: the source column is dropped here and the new
            // columns are added below.
            fields.Remove(field);

            var selectElements =fields.Select(@field => $"{Context.DatabaseHandler.ExpressionBuilder.Field(@field.ColumnAlias)}").ToList();

            var jsonPropParts = new List<string>() { "type", "coordinates" };

            foreach (var jsonProp in jsonPropParts)
            {
                // For a column geo, the new fields are geo_type and geo_coordinates, both nullable
                // strings.
                var newField = new DataSetFieldViewModel
                {
                    ColumnName = field.ColumnAlias + "_" + jsonProp,
                    ColumnAlias = field.ColumnAlias + "_" + jsonProp,
                    DataType = DataSetFieldDataType.String,
                    Nullable = true,
                    FieldType = DataSetFieldType.Column
                };

                var jsonPropNewName = Context.DatabaseHandler.ExpressionBuilder.Field(newField.ColumnName);

                string jsonPropExpression = databaseHandler.Type switch
                {
                    DataSourceType.PostgreSQL => Postgres(geoJsonField, jsonPropNewName, jsonProp),
                    DataSourceType.Clickhouse => ClickHouse(geoJsonField, jsonPropNewName, jsonProp),
                    _ => throw new NotSupportedException("'GeoJson' transformation available only in PostgreSQL and Clickhouse context")
                };

                selectElements.Add(jsonPropExpression);
                // Appending to both lists keeps the field list aligned with the select columns.
                fields.Add(newField);
            }

            var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectElements, false);
            var subqueryAlias = GetTransformInnerQueryAlias(transformation);
            outputQuery.OuterQuery = $"{selectPart} {PsqlKeyword.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, subqueryAlias)}";

            return Task.FromResult(outputQuery);
        }

        private string Postgres(string field, string newField, string jsonProp)
        {
            // Only text that trims to something starting with { and ending with } is parsed as
            // JSON; other text gives NULL. For
            // {"type":"Feature","geometry":{"type":"Point","coordinates":[1,2]}}, the geometry
            // branch yields 'Point' and '[1,2]', while a bare geometry is read at the top level.
            // The doubled braces emit a single { and }.
            return $@"
        CASE
            WHEN TRIM({field}::text) LIKE '{{%}}'
            THEN
                CASE
                WHEN ({field}::text::json) ->> 'geometry' IS NOT NULL
                THEN  ({field}::text::json) -> 'geometry' ->> '{jsonProp}'
                ELSE  ({field}::text::json) ->> '{jsonProp}'
                END
            ELSE
            NULL
        END AS {newField}
        ";
        }

        private string ClickHouse(string field, string newField, string jsonProp)
        {
            // ClickHouse uses isValidJSON instead of the brace pattern and gives NULL for invalid
            // text. It reads the property from the geometry object when a geometry key is found,
            // otherwise from the top level.
            return $@"if(isValidJSON({PsqlKeyword.Cast}({field}, {ClickhouseKeyword.StrTypeNullable})),
    if(
        simpleJSONHas({PsqlKeyword.Cast}({field}, {ClickhouseKeyword.StrTypeNullable}), 'geometry'),
        JSONExtractString(JSONExtractRaw({PsqlKeyword.Cast}({field}, {ClickhouseKeyword.StrTypeNullable}), 'geometry'),'{jsonProp}'),
        JSONExtractString({PsqlKeyword.Cast}({field}, {ClickhouseKeyword.StrTypeNullable}), '{jsonProp}')
), null) AS {newField}";
        }
    }
}
