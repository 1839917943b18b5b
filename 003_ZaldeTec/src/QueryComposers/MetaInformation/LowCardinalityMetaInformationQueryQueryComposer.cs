/*
 * Builds a query that wraps a base query in a CTE and, for each given column alias, selects its
 * number of distinct values and its longest value length. These statistics can show whether a
 * column has few distinct values.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.QueryBuilders;
using System.Diagnostics.CodeAnalysis;
using static ZaldeTec.DataHandlers.ExpressionBuilder.SqlExpressionBuilder;

namespace ZaldeTec.QueryComposers.MetaInformation;
[SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Ожидание>")]
public class LowCardinalityMetaInformationQueryQueryComposer : IMetaInformationQueryComposer
{
    private const string TRANSFORMATION_QUERY_ALIAS = "TransformationResultQuery_LowCar_Meta_Info";

    private IDatabaseSource DatabaseHandler { get; }
    private ReadOnlyQuery BaseQuery { get; }
    private IReadOnlyCollection<string> FieldsAlias { get; }

    public LowCardinalityMetaInformationQueryQueryComposer(IDatabaseSource databaseHandler,
        ReadOnlyQuery baseQuery,
        IReadOnlyCollection<string> fieldsAlias)
    {
        ArgumentNullException.ThrowIfNull(databaseHandler, nameof(databaseHandler));
        ArgumentNullException.ThrowIfNull(baseQuery, nameof(baseQuery));
        ArgumentNullException.ThrowIfNull(fieldsAlias, nameof(fieldsAlias));


        DatabaseHandler = databaseHandler;
        BaseQuery = baseQuery;
        FieldsAlias = fieldsAlias;
    }

    /// <summary>
    /// Returns null instead of a builder when no aliases are given, so callers must check the
    /// result before running it.
    /// </summary>
    public QueryBuilder ConstructMetaInformationQueryOrDefault()
    {
        if (FieldsAlias.Count == 0)
            return null!;

        QueryBuilder queryBuilder = new(DatabaseHandler);

        queryBuilder.AddCte(DatabaseHandler.QuoteIdentifier(TRANSFORMATION_QUERY_ALIAS),
                            BaseQuery);

        // The dialect-specific expression builder supplies field references, string conversion and
        // the length function for the current database source.
        var expressionBuilder = SqlExpressionBuilderFactory.GetSqlExpressionBuilder(DatabaseHandler);

        foreach (string alias in FieldsAlias)
        {
            var fieldAlias = expressionBuilder.Field(alias);

            // Only builders that implement the conversion turn the column into text first, so that
            // both the distinct count and the length are taken over its string form.
            if (expressionBuilder is IConvertableToString stringConvertableAlias)
            {
                fieldAlias = stringConvertableAlias.ConvertToString(fieldAlias);
            }

            queryBuilder.AddSelectElement(
                $"COUNT(DISTINCT {fieldAlias})",
                       "unique_values_count_meta_infos_" + alias
            );

            // COALESCE turns the NULL that MAX gives over an empty or all-NULL column into 0. The
            // output column names use the prefixes exactly as written, including the "lenght"
            // spelling.
            queryBuilder.AddSelectElement(
                $"COALESCE(MAX({expressionBuilder.Length(fieldAlias)}), 0)",
                       "max_lenght_value_meta_infos_" + alias
            );
        }

        queryBuilder.FromPart = "FROM " + DatabaseHandler.QuoteIdentifier(TRANSFORMATION_QUERY_ALIAS);

        return queryBuilder;
    }

}
