/*
 * Builds one aggregate query that, for each given field alias, counts distinct values and finds
 * the longest value over the rows of a base query. The base query is wrapped as a common table
 * expression under a fixed, quoted alias, and the outer SELECT reads from that alias, adding one
 * pair of columns per field.
 */
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.QueryComposers.MetaInformation;

public class LowCardinalityMetaInformationQueryComposer
{
    private const string TRANSFORMATION_QUERY_ALIAS = "TransformationResultQuery_LowCar_Meta_Info";

    private IDatabaseSource DatabaseHandler { get; }
    private ReadOnlyQuery BaseQuery { get; }
    private IReadOnlyCollection<string> FieldsAlias { get; }

    public LowCardinalityMetaInformationQueryComposer(IDatabaseSource databaseHandler, ReadOnlyQuery baseQuery, IReadOnlyCollection<string> fieldsAlias)
    {
        ArgumentNullException.ThrowIfNull(databaseHandler);
        ArgumentNullException.ThrowIfNull(baseQuery);
        ArgumentNullException.ThrowIfNull(fieldsAlias);

        DatabaseHandler = databaseHandler;
        BaseQuery = baseQuery;
        FieldsAlias = fieldsAlias;
    }

    /// <summary>
    /// Returns null when there are no fields, otherwise a builder ready to run.
    /// </summary>
    public QueryBuilder? ConstructUniqueValuesAndMaxLenMetaInformationQueryOrDefault()
    {
        const string COUNT_FUNCTION_NAME = "COUNT";
        const string DISTINCT_MODIFIER = "DISTINCT";
        const string MAX_FUNCTION_NAME = "MAX";

        const string ALIAS_UNIQUE_VALUES_PREFIX = "unique_values_count_meta_infos_";
        const string ALIAS_MAX_WIDTH_PREFIX = "max_lenght_value_meta_infos_";

        // An empty alias list would leave the SELECT list empty, so no query is built.
        if (FieldsAlias.Count == 0)
        {
            return null;
        }

        var queryBuilder = new QueryBuilder(DatabaseHandler);
        queryBuilder.AddCte(DatabaseHandler.QuoteIdentifier(TRANSFORMATION_QUERY_ALIAS), BaseQuery);

        var expressionBuilder = SqlExpressionBuilderFactory.GetSqlExpressionBuilder(DatabaseHandler);

        foreach (var field in FieldsAlias)
        {
            Expr fieldExpr = expressionBuilder.Field(field);
            // When the dialect's builder can cast to text, the field is converted first, so the
            // distinct count and the length both work on its string form.
            if (expressionBuilder is IConvertableToString convertableToString)
            {
                fieldExpr = convertableToString.ConvertToString(fieldExpr);
            }

            // Column names are the prefix plus the raw alias: field "Price" gives
            // unique_values_count_meta_infos_Price and max_lenght_value_meta_infos_Price.
            queryBuilder.AddSelectElement($"{COUNT_FUNCTION_NAME}({DISTINCT_MODIFIER} {fieldExpr})", $"{ALIAS_UNIQUE_VALUES_PREFIX}{field}");
            // MAX returns NULL when there are no rows or every value is null, and COALESCE turns
            // that into 0.
            queryBuilder.AddSelectElement($"COALESCE({MAX_FUNCTION_NAME}({expressionBuilder.Length(fieldExpr)}), 0)", $"{ALIAS_MAX_WIDTH_PREFIX}{field}");
        }

        // Must use the same quoted alias passed to AddCte, or the FROM will not resolve to the
        // wrapped base query.
        queryBuilder.FromPart = $"FROM {DatabaseHandler.QuoteIdentifier(TRANSFORMATION_QUERY_ALIAS)}";

        return queryBuilder;
    }
}
